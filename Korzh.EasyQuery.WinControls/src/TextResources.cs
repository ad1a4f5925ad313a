using System.Globalization;
using System.IO;
using System.Resources;
using Korzh.Utils;

namespace Korzh.EasyQuery.WinControls
{
    public static class TextResources
    {
        /// <summary>
        /// One map shared by the whole process; every member of this class goes through it.
        /// </summary>
        private static TextStorageMap textStorages;

        /// <summary>
        /// Initializes the <see cref="TextResources"/> class.
        /// </summary>
        static TextResources()
        {
            // The static constructor runs once, before any member is used. The base name must
            // match the manifest name of the resources embedded in this assembly.
            textStorages = new TextStorageMap("Korzh.EasyQuery.WinControls.EQWinMessages", typeof(TextResources).Assembly);
        }

        /// <summary>
        /// Gets the texts for the given storage ID.
        /// </summary>
        /// <param name="storageID">The storage ID.</param>
        public static TextStorage GetTexts(string storageID = null)
        {
            // Every other member calls this with no ID, except ReloadNativeResources, which passes
            // its ID through.
            return textStorages.GetStorage(storageID);
        }


        ///<summary>Loads native or custom text resources from Resources object.</summary>
        public static void LoadFromResources(ResourceManager resManager)
        {
            var texts = GetTexts();
            texts.LoadFromResources(resManager);
        }

        /// <summary>
        /// Loads the text storage from some external file using the file path.
        /// </summary>
        /// <param name="path">Path to the language data file.</param>
        /// <param name="storage">The storage to load the text into. Will use the default one if omitted.</param>
        public static void LoadFromFile(string path, TextStorage storage = null)
        {
            // An omitted storage falls back to the one GetTexts returns for a null ID.
            if (storage == null)
            {
                storage = GetTexts();
            }
            storage.LoadFromFile(path);
        }

        /// <summary>
        /// Loads the text resources from an external file depeinding on the given culture.
        /// </summary>
        /// <param name="baseFileName">Base file name.</param>
        /// <param name="cultureInfo">The culture info. If omitted, Thread.CurrentThread.CurrentUICulture is used.</param>
        /// <param name="fileExt">The file extension.</param>
        public static void LoadFromFileForCulture(string baseFileName, CultureInfo cultureInfo = null, string fileExt = "properties")
        {
            var texts = GetTexts();
            // A null culture is passed on unchanged; per the summary, the current UI culture is
            // then used.
            texts.LoadFromFileForCulture(baseFileName, cultureInfo, fileExt);
        }

        public static void LoadFromStream(Stream stream)
        {
            // Only the storage for a null ID is loaded; storages under other IDs keep their texts.
            GetTexts().LoadFromStream(stream);
        }


        /// <summary> Returns the language pack string for the specified code.</summary>
        /// <param name="code">Code of the line.</param>
        /// <returns>Value of the line</returns>
        /// <remarks>
        /// Use this function to get language pack value of some message or word.
        /// Note: Don't use this function if the value was retrieved before,
        /// cause Language Pack value can be changed (e.g. when user changes the language)!
        /// </remarks>
        public static string Get(string code)
        {
            var texts = GetTexts();
            return texts.Get(code);
        }


        ///<summary>Puts the language pack string for the specified code.</summary>
        ///<param name="code">Code of the line .</param>
        public static void Put(string code, string value)
        {
            var texts = GetTexts();
            texts.Put(code, value);
        }

        /// <summary>
        /// Reloads the native resources in all storages.
        /// </summary>
        public static void ReloadNativeResources(string storageId = null)
        {
            // Null is handed to the map as is, not swapped for the default storage here.
            textStorages.ReloadNativeResources(storageId);
        }
    }

}
