using System.Resources;
using System.Windows;
using Korzh.Utils;
using System.Globalization;
using System.IO;


namespace Korzh.EasyQuery.WpfControls
{
    public static class TextResources
    {
        static private TextStorageMap textStorages;

        static TextResources()
        {            
            textStorages = new TextStorageMap("Korzh.EasyQuery.WpfControls.EQWPFMessages", typeof(TextResources).Assembly);
        }

        public static TextStorage GetTexts(string storageID = null)
        {
            return textStorages.GetStorage(storageID);            
        }

        public static void LoadFromResources(ResourceManager resManager)
        {
            var texts = GetTexts();
            texts.LoadFromResources(resManager);            
        }

        /// <summary> 
        /// Loads texts from <i>simpleText</i> file whose path is specified  
        /// </summary>
        /// <param name="path">Path to properties file</param>
        public  static void LoadFromFile(string path, TextStorage storage = null) {
            if (storage == null) {
                storage = GetTexts();
            }
            storage.LoadFromFile(path);
        }

        /// <summary>
        /// Loads messages from multiple <i>simpleText</i> files depending on preferred language. 
        /// </summary>                 
        /// <param name="baseFileName">Properties base file name </param> 
        /// <param name="cultureInfo"> if null - will be taken from CultureInfo.CurrentCulture but, if it is also not defined, CultureInfo.InvariantCulture</param>
        /// <param name="fileExt">Properties files extension (properties by default)</param>
        public static void  LoadFromFileForCulture(string baseFileName, CultureInfo cultureInfo = null, string fileExt = "properties") {
            var texts = GetTexts();
            texts.LoadFromFileForCulture(baseFileName, cultureInfo, fileExt);
        }

        public static void LoadFromStream(Stream stream) {
            GetTexts().LoadFromStream(stream);
        }

        public static string Get(string code)
        {            
            var texts = GetTexts();
            return texts.Get(code);
        }

        public static void Put(string code, string value)
        {
            var texts = GetTexts();
            texts.Put(code, value);
        }

        public static void ReloadNativeResources(string storageId = null) {
            textStorages.ReloadNativeResources(storageId);
        }
    }
}
