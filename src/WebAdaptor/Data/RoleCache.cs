/*
 * Holds role-cache settings that serialize by data contract under the names enabled,
 * numberOfUsers, expiration and cacheAllRolesInMemory. The two bool fields are kept out of
 * serialization and reach it through wrapper properties instead. Reset restores the same defaults
 * the field initializers set.
 */
using System.Runtime.Serialization;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data
{
    [DataContract]
    public class RoleCache
    {
        [IgnoreDataMember]
        public bool EnableRoleCache = true;

        /// <summary>
        /// The serializer reads and writes this wrapper, and each access goes straight to the plain
        /// field.
        /// </summary>
        [DataMember ( Name = "enabled" )]
        public bool EnableRoleCacheSpecified
        {
            get { return EnableRoleCache; }
            set { EnableRoleCache = value; }
        }

        [DataMember(Name = "numberOfUsers" )]
        public int? NumberOfUsers = 100;


        [DataMember( Name ="expiration" )]
        public int? Expiration = 5;


        [IgnoreDataMember]
        public bool CacheAllRolesInMemory;

        [DataMember(Name = "cacheAllRolesInMemory")]
        public bool CacheAllRolesInMemorySpecified
        {
            get { return CacheAllRolesInMemory; }
            set { CacheAllRolesInMemory = value; }
        }

        public void Reset()
        {
            EnableRoleCacheSpecified = true;
            NumberOfUsers = 100;
            Expiration = 5;
            CacheAllRolesInMemorySpecified = false;
        }
    }
}
