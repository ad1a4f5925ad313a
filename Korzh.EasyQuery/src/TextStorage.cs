using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;

namespace Korzh.Utils
{
    /// <summary>
    /// A set of texts by code: loaded from string resources (the "native" texts) and from text
    /// files of "code=value" lines, which override them. A missing code gives the code itself.
    /// </summary>
    public class TextStorage
    {
        private readonly Dictionary<string, string> texts = new Dictionary<string, string>();
        private readonly ResourceManager nativeResources;

        /// <summary>Creates a storage holding the strings of the resources (none when null).</summary>
        public TextStorage(ResourceManager nativeResources)
        {
            this.nativeResources = nativeResources;
            if (nativeResources != null)
                LoadFromResources(nativeResources);
        }

        public string Get(string code)
        {
            string text;
            return texts.TryGetValue(code, out text) ? text : code;
        }

        public void Put(string code, string value)
        {
            texts[code] = value;
        }

        /// <summary>Loads the strings of the resources: the neutral ones, then those of the current UI culture.</summary>
        public void LoadFromResources(ResourceManager resManager)
        {
            LoadResourceSet(resManager.GetResourceSet(CultureInfo.InvariantCulture, true, true));
            LoadResourceSet(resManager.GetResourceSet(CultureInfo.CurrentUICulture, true, true));
        }

        private void LoadResourceSet(ResourceSet set)
        {
            if (set == null) return;
            foreach (DictionaryEntry entry in set)
                if (entry.Value is string)
                    texts[(string)entry.Key] = (string)entry.Value;
        }

        /// <summary>Clears the texts and loads the native resources again.</summary>
        public void ReloadNativeResources()
        {
            texts.Clear();
            if (nativeResources != null)
                LoadFromResources(nativeResources);
        }

        /// <summary>Loads "code=value" lines from a file (UTF-8); empty lines and lines starting with # or ! are comments.</summary>
        public void LoadFromFile(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                LoadFromStream(stream);
        }

        public void LoadFromStream(Stream stream)
        {
            StreamReader reader = new StreamReader(stream);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == '!') continue;
                int pos = line.IndexOf('=');
                if (pos > 0)
                    texts[line.Substring(0, pos).Trim()] = line.Substring(pos + 1).Trim();
            }
        }

        /// <summary>
        /// Loads baseFileName.ext, then baseFileName.lang.ext and baseFileName.lang-REGION.ext for the
        /// culture (the current UI culture when null), each that exists overriding the one before.
        /// </summary>
        public void LoadFromFileForCulture(string baseFileName, CultureInfo cultureInfo = null, string fileExt = "properties")
        {
            if (cultureInfo == null)
                cultureInfo = CultureInfo.CurrentUICulture;
            List<string> names = new List<string>() { baseFileName + "." + fileExt };
            if (!string.IsNullOrEmpty(cultureInfo.Name))
            {
                names.Add(baseFileName + "." + cultureInfo.TwoLetterISOLanguageName + "." + fileExt);
                if (cultureInfo.Name != cultureInfo.TwoLetterISOLanguageName)
                    names.Add(baseFileName + "." + cultureInfo.Name + "." + fileExt);
            }
            foreach (string name in names)
                if (File.Exists(name))
                    LoadFromFile(name);
        }
    }

    /// <summary>
    /// Text storages by ID, each starting from the string resources of one base name in one
    /// assembly. The null ID is the default storage.
    /// </summary>
    public class TextStorageMap
    {
        private readonly Dictionary<string, TextStorage> storages = new Dictionary<string, TextStorage>();
        private readonly string baseName;
        private readonly Assembly assembly;

        public TextStorageMap(string baseName, Assembly assembly)
        {
            this.baseName = baseName;
            this.assembly = assembly;
        }

        /// <summary>Returns the storage with the ID, creating it from the native resources on first use.</summary>
        public TextStorage GetStorage(string id)
        {
            string key = id ?? "";
            TextStorage storage;
            if (!storages.TryGetValue(key, out storage))
            {
                storage = new TextStorage(new ResourceManager(baseName, assembly));
                storages[key] = storage;
            }
            return storage;
        }

        /// <summary>Reloads the native resources of the storage with the ID, or of every storage when the ID is null.</summary>
        public void ReloadNativeResources(string id)
        {
            if (id == null)
            {
                foreach (TextStorage storage in storages.Values)
                    storage.ReloadNativeResources();
            }
            else
                GetStorage(id).ReloadNativeResources();
        }
    }
}
