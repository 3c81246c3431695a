/*
 * Saves and loads the application's settings object as XML in a fixed file inside the application
 * folder, and tells whether the in-memory settings differ from that file. Saving takes a
 * non-blocking monitor lock on the model, so a save that finds the model locked is dropped rather
 * than delayed. Saving is skipped entirely in read-only mode. The dirty check serializes the model
 * in memory with the same XmlSerializer and compares the result node by node with the file on
 * disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using ReSI.Crypto;
using ReSI.Models;
using ReSI.ViewModels;
using ReSI_Resources.Properties;

namespace ReSI.Configurators
{
    internal class XmlConfigurator
    {
        /// <summary>
        /// Maps each config format version to its crypto implementation; a lookup by
        /// LatestConfigVersion only succeeds while that version is one of these keys.
        /// </summary>
        public static readonly Dictionary<Version, IConfigFileCrypto> ConfigVersions =
            new() { { new Version(1, 0), new ConfigFileCrypto10() }, { new Version(1, 1), new ConfigFileCrypto11() } };

        public static readonly Version LatestConfigVersion = new(1, 1);

        public static string ConfigfileName => "ReSI-Config.xml";

        /// <summary>
        /// TryEnter with a zero timeout returns at once, giving false when model is null or another
        /// thread holds it. Monitor is reentrant, so a thread that already holds the lock gets true
        /// again and owes one more ReleaseLock.
        /// </summary>
        public static bool GetLock(object model)
        {
            if (model == null)
                return false;

            Logging.Debug(@"Trying to get lock on {0}...", model.GetType());
            if (!Monitor.TryEnter(model, TimeSpan.Zero))
            {
                Logging.Debug(@"Unable to get lock on " + model.GetType(), new object[] { });
                return false;
            }

            Logging.Debug(@"Got It!", new object[] { });
            return true;
        }

        /// <summary>
        /// Must follow a successful GetLock on the same thread, since Monitor.Exit throws
        /// SynchronizationLockException for a thread that does not own the lock.
        /// </summary>
        public static void ReleaseLock(object model)
        {
            if (model == null)
                return;

            Logging.Debug(@"Releasing Lock on {0}", model.GetType());
            Monitor.Exit(model);
        }

        public static void SaveConfig(object model)
        {
            if (AppEnvironment.IsReadOnly())
                return;

            // A null model also returns here silently, because GetLock gives false for it.
            if (!GetLock(model))
                return;

            var fileName = Path.Combine(MainWindowViewModel.ReSIFolder(), ConfigfileName);
            Logging.Info($@"Saving Config to {fileName}", new object[] { });

            try
            {
                // Passing false truncates and rewrites the file instead of appending to it.
                using (var streamWriter = new StreamWriter(
                           fileName,
                           false
                       ))
                {
                    var xmlSerializer = new XmlSerializer(
                        model.GetType()
                    );
                    xmlSerializer.Serialize(streamWriter, model);
                }
            }
            finally
            {
                // Released also when the save throws, so later saves are not skipped.
                ReleaseLock(model);
            }
        }

        /// <summary>
        /// Reads with a serializer for T, so T should match the runtime type the model had when
        /// SaveConfig wrote the file. A missing or empty file throws FileNotFoundException.
        /// </summary>
        public static T LoadConfig<T>()
        {
            var fileName = Path.Combine(MainWindowViewModel.ReSIFolder(), ConfigfileName);
            Logging.Info($@"Loading Config from {fileName}", new object[] { });

            if (!File.Exists(fileName) || string.IsNullOrEmpty(File.ReadAllText(fileName)))
            {
                Logging.Debug(string.Format(Resources.FileNotFound, fileName), new object[] { });
                throw new FileNotFoundException(string.Format(Resources.FileNotFound, fileName));
            }

            using (var streamReader = new StreamReader(
                       fileName
                   ))
            {
                var xmlSerializer = new XmlSerializer(
                    typeof(T)
                );
                return (T)xmlSerializer.Deserialize(streamReader);
            }
        }

        /// <summary>
        /// Parsing the in-memory output yields a tree built the same way as the one SavedConfig
        /// loads, which lets IsConfigDirty compare the two; model must not be null.
        /// </summary>
        public static XDocument CurrentConfig(object model)
        {
            Logging.Debug(@"Getting CurrentConfig: " + model.GetType(), new object[] { });
            var stream = new StringWriter();

            var xmlSerializer = new XmlSerializer(
                model.GetType()
            );

            xmlSerializer.Serialize(stream, model);

            return XDocument.Parse(stream.GetStringBuilder().ToString());
        }

        public static XDocument SavedConfig()
        {
            var fileName = Path.Combine(MainWindowViewModel.ReSIFolder(), ConfigfileName);
            Logging.Debug(@"Getting Saved Config from " + fileName, new object[] { });
            if (!File.Exists(fileName) || string.IsNullOrEmpty(File.ReadAllText(fileName)))
            {
                Logging.Error(string.Format(Resources.FileNotFound, fileName), true);
                throw new FileNotFoundException(string.Format(Resources.FileNotFound, fileName));
            }

            return XDocument.Load(fileName);
        }

        /// <summary>
        /// In read-only mode this reports clean without touching the file; otherwise a missing
        /// saved file throws. DeepEquals is order-sensitive, which works here because both trees
        /// come from the same serializer layout.
        /// </summary>
        public static bool IsConfigDirty(object model)
        {
            if (AppEnvironment.IsReadOnly())
                return false;

            var savedConfig = SavedConfig();

            var currentConfig = CurrentConfig(model);

            var dirty = !XNode.DeepEquals(savedConfig, currentConfig);
            Logging.Debug("IsConfigDirty?: " + dirty, new object[] { });
            return dirty;
        }
    }
}
