/*
 * Loads rules from JSON files in a ResolveRules folder next to the entry assembly. They go into a
 * static dictionary keyed by rule ID, rebuilt on each ReloadRules call. Each rule carries a name,
 * an author and a RulesEnum holding five strings.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace CyraZo.Data
{
    public class ResolveRule
    {
        /// <summary>
        /// Public and mutable, shared by all callers. It is empty while a reload runs, and it stays
        /// empty when the folder is missing.
        /// </summary>
        public static Dictionary<string, ResolveRule> ResolveRuleDictionary = new Dictionary<string, ResolveRule>();

        /// <summary>
        /// Returns false only when the folder is missing. Later files with the same ID replace
        /// earlier ones, and a bad file throws. Rules of files no longer there are dropped.
        /// </summary>
        public static bool ReloadRules()
        {
            ResolveRuleDictionary.Clear();
            // The path is built from the entry assembly's location, not from the working
            // directory.
            var appDir = new DirectoryInfo(Path.Combine(Directory.GetParent(System.Reflection.Assembly.GetEntryAssembly().Location).FullName, "ResolveRules"));
            if (!appDir.Exists)
                return false;
            // Every file in the folder is read, whatever its extension, in the order GetFiles
            // returns them.
            foreach (var file in appDir.GetFiles())
            {
                // Read with Encoding.Default, not with a fixed encoding.
                var json = File.ReadAllText(file.FullName, Encoding.Default);
                var rule = JsonConvert.DeserializeObject<ResolveRule>(json);
                ResolveRuleDictionary[rule.ID] = rule;
            }

            return true;
        }

        [JsonConstructor]
        public ResolveRule(string name, string id, string author, RulesEnum rule)
        {
            this.Name = name;
            this.ID = id;
            this.Author = author;
            this.Rule = rule;
        }

        public string Name { get; }
        public string ID { get; }
        public string Author { get; }
        public RulesEnum Rule { get; }
    }

    public class RulesEnum
    {
        [JsonConstructor]
        public RulesEnum(string header, string oNumber, string comment, string eob,string assemble)
        {
            Header = header;
            O_Number = oNumber;
            Comment = comment;
            EOB = eob;
            Assemble = assemble;
        }

        public string Header { get; }
        public string O_Number { get; }
        public string Comment { get; }
        public string EOB { get; }
        public string Assemble { get; }
    }
}
