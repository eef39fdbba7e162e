using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace WelroVo
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), DebuggerNonUserCode]
    internal class DictionaryResources
    {
        private static ResourceManager manager;

        private static CultureInfo culture;

        internal DictionaryResources()
        {
        }

        internal static ResourceManager Manager
        {
            get
            {
                ResourceManager resourceManager;
                if (DictionaryResources.manager == null)
                {
                    DictionaryResources.manager = new ResourceManager("cj", typeof(DictionaryResources).Assembly);
                }
                resourceManager = DictionaryResources.manager;
                return resourceManager;
            }
        }

        internal static CultureInfo Culture
        {
            get
            {
                return DictionaryResources.culture;
            }
            set
            {
                DictionaryResources.culture = value;
            }
        }

        internal static byte[] DataDictionary
        {
            get
            {
                return (byte[])DictionaryResources.Manager.GetObject("DataDictionary", DictionaryResources.culture);
            }
        }
    }
}
