/*
 * Static access point to the library's localized texts, backed by one TextStorageMap that the
 * static constructor sets up from a resource base name in this assembly. Apart from an explicitly
 * passed storage or ID, each method works on the default storage obtained with a null ID. Loading
 * from resources, files, culture-specific files or streams, and reading or overriding single
 * texts, therefore all share that storage.
 */
using System.Globalization;
using System.IO;
using System.Resources;
using System.Windows;
using System.Windows.Resources;
using Korzh.Utils;

namespace Korzh.EasyQuery.SilverlightControls {
    public static class TextResources {

        private static TextStorageMap textStorages;

        static TextResources() {
            textStorages = new TextStorageMap(
                "Korzh.EasyQuery.SilverlightControls.EQSilverlightMessages",
                typeof(TextResources).Assembly
            );
        }

        /// <summary>
        /// A null ID selects the default storage that the other members use.
        /// </summary>
        public static TextStorage GetTexts(string storageID = null) {
            return textStorages.GetStorage(storageID);
        }
        
        public static void LoadFromResources(ResourceManager resManager) {
            var storage = GetTexts();
            storage.LoadFromResources(resManager);
        }

        /// <summary>
        /// A storage passed in explicitly takes precedence; otherwise the default storage is
        /// loaded.
        /// </summary>
        public static void LoadFromFile(string path, TextStorage storage = null) {
            if (storage == null) {
                storage = GetTexts();
            }
            storage.LoadFromFile(path);
        }

        /// <summary>
        /// Culture and extension are passed through unchanged. A null culture and the "properties"
        /// extension are the defaults.
        /// </summary>
        public static void LoadFromFileForCulture(string baseFileName, CultureInfo cultureInfo = null, string fileExt = "properties") {
            var storage = GetTexts();
            storage.LoadFromFileForCulture(baseFileName, cultureInfo, fileExt);
        }

        public static void LoadFromStream(Stream stream) {
            GetTexts().LoadFromStream(stream);
        }

        public static string Get(string code) {
            var storage = GetTexts();
            return storage.Get(code);
        }

        /// <summary>
        /// Forwards the ID as given, so null addresses the default storage, as elsewhere.
        /// </summary>
        public static void ReloadNativeResources(string storageId = null) {
            textStorages.ReloadNativeResources(storageId);
        }

        public static void Put(string code, string  value) {
            var storage = GetTexts();
            storage.Put(code, value);
        }

    }
}
