/*
 * Checks that every key held in a non-public static field of each resource class resolves to real
 * text. The localizer is built from the class name and its assembly's short name, which are the
 * base name and location the resource manager looks up. A missing entry, or one whose value is
 * just the key, fails with that key as the message.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Resources;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using System.Reflection;
using Xunit;

namespace WebAdaptor.Tests
{
    public class LocalizationTests
    {
        /// <summary>
        /// Every key of the two resource classes has a text, found the way the managers create
        /// their localizers.
        /// </summary>
        [Theory]
        [InlineData(typeof(WebAdaptorResource))]
        [InlineData(typeof(WebAdaptorLogsResource))]
        public void EveryKeyHasItsText(Type resource)
        {
            var factory = new ResourceManagerStringLocalizerFactory(Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance);
            var localizer = factory.Create(resource.Name, new AssemblyName(resource.Assembly.FullName).Name);
            // Each static field is read with a null target and cast to string, so a field of any
            // other type would throw here instead of being skipped.
            foreach (var key in resource.GetFields(BindingFlags.Static | BindingFlags.NonPublic).Select(field => (string)field.GetValue(null)))
            {
                LocalizedString text = localizer[key];
                Assert.False(text.ResourceNotFound, key);
                // ResourceNotFound alone is not enough: the check also fails when the stored text
                // is the key itself.
                Assert.NotEqual(key, text.Value);
            }
        }
    }
}
