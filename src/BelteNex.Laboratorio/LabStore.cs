/*
 * Stores a settings dictionary as JSON in the store folder and extracts the equipment profile list
 * from it. Load and Save both create the folder first, and Save writes to a temporary file before
 * swapping it in. Profiles writes its result back into the dictionary it is given, so the caller
 * must pass that dictionary to Save to keep it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelteNex.Laboratorio {
    /// <summary>Loads and saves the local settings file.</summary>
    public static class LabStore {
        public static string Root { get { return RuntimePaths.Root; } }
        public static string Folder { get { return RuntimePaths.StoreRoot; } }
        static string SettingsFile { get { return Path.Combine(Folder, "banner-settings.json"); } }

        public static Dictionary<string, object> Load() {
            Directory.CreateDirectory(Folder);
            // A missing settings file yields an empty dictionary, so the first run starts with no
            // stored settings.
            if (File.Exists(SettingsFile)) return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsFile));
            return new Dictionary<string, object>();
        }
        public static void Save(Dictionary<string, object> value) {
            Directory.CreateDirectory(Folder);
            // Writing to a side file first leaves the current settings file untouched if
            // serialization or the write fails; File.Replace then swaps the new file in and keeps
            // the previous one as a .bak file.
            string temp = SettingsFile + ".tmp";
            File.WriteAllText(temp, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value));
            if (File.Exists(SettingsFile)) File.Replace(temp, SettingsFile, SettingsFile + ".bak");
            else File.Move(temp, SettingsFile);
        }
        public static List<Dictionary<string, object>> Profiles(Dictionary<string, object> config) {
            var list = new List<Dictionary<string, object>>();
            // Each element is cast to a dictionary, which is what the serializer produces for JSON
            // objects, so any other element type makes the cast throw.
            object raw; if (config.TryGetValue("Profiles", out raw)) { foreach (var item in (System.Collections.IEnumerable)raw) list.Add((Dictionary<string, object>)item); return list; }
            string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelteNex", "equipment-profiles.json");
            // When the settings have no Profiles entry, profiles come from this separate file,
            // which must contain a Profiles key; its CustomerLogoPath and BrandLogoPath values are
            // copied into the settings.
            if (File.Exists(old)) { var value = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(old)); foreach (var item in (System.Collections.IEnumerable)value["Profiles"]) list.Add((Dictionary<string, object>)item); foreach(var key in new[]{"CustomerLogoPath","BrandLogoPath"}) if(value.ContainsKey(key)) config[key]=value[key]; }
            config["Profiles"] = list; return list;
        }
    }
}
