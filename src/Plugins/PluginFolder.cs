using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using ReSI.Models;
using ReSI.ViewModels;

namespace ReSI.Plugins
{
    /// <summary>
    /// The folder "Plugins" in the data folder: one subfolder per plugin, described by its
    /// plugin.xml, for example
    /// &lt;plugin name="Viewer" version="1.0" type="Command"&gt;
    ///   &lt;command name="Viewer" filename="viewer.exe" arguments="%HOST% %PORT%" /&gt;
    /// &lt;/plugin&gt;
    /// </summary>
    public static class PluginFolder
    {
        public const string DescriptionFile = "plugin.xml";

        public static string Path => System.IO.Path.Combine(MainWindowViewModel.ReSIFolder(), "Plugins");

        /// <summary>
        /// Imports the plugins into the config of the main window.
        /// </summary>
        public static void ScanAndImport()
        {
            if (Application.Current?.MainWindow?.DataContext is MainWindowViewModel viewModel)
                ScanAndImport(viewModel);
        }

        /// <summary>
        /// Adds each plugin not yet known to Plugins and its commands to the commands as plugin
        /// commands; a plugin command already in the config is updated in place. A plugin that
        /// cannot be read is logged and skipped. A plugin command whose plugin folder is gone
        /// leaves the commands.
        /// </summary>
        public static void ScanAndImport(MainWindowViewModel viewModel)
        {
            foreach (var folder in Directory.Exists(Path) ? Directory.GetDirectories(Path) : new string[0])
            {
                var description = System.IO.Path.Combine(folder, DescriptionFile);
                if (!File.Exists(description))
                    continue;

                try
                {
                    var root = XDocument.Load(description).Root;
                    var plugin = new Plugin
                    {
                        Name = (string)root.Attribute("name"),
                        Version = (string)root.Attribute("version"),
                        PluginType = (PluginType)Enum.Parse(typeof(PluginType), (string)root.Attribute("type") ?? nameof(PluginType.Command), true),
                        Folder = folder,
                        IsInstalled = true
                    };
                    if (string.IsNullOrEmpty(plugin.Name) || viewModel.Plugins.Any(p => p.Name == plugin.Name))
                        continue;

                    foreach (var element in root.Elements("command"))
                    {
                        var name = (string)element.Attribute("name");
                        var command = viewModel.Commands.FirstOrDefault(c => c.IsPlugin && c.Name == name);
                        if (command == null)
                        {
                            command = new Command(viewModel.GetFreeCommandId()) { Name = name, IsPlugin = true };
                            viewModel.Commands.Add(command);
                        }

                        command.FileName = (string)element.Attribute("filename");
                        command.Arguments = (string)element.Attribute("arguments") ?? string.Empty;
                        command.Folder = folder;
                    }

                    viewModel.Plugins.Add(plugin);
                    Logging.Debug("Imported plugin {0} {1}", plugin.Name, plugin.Version);
                }
                catch (Exception ex)
                {
                    Logging.Error("Unable to read plugin " + description, ex, false);
                }
            }

            foreach (var command in viewModel.Commands.Where(c => c.IsPlugin && (c.Folder == null || !Directory.Exists(c.Folder))).ToList())
            {
                Logging.Debug("Removing command {0} of a removed plugin", command.Name);
                viewModel.Commands.Remove(command);
            }
        }
    }
}
