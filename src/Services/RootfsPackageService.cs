/*
 * Reads an Enigma2 settings file out of a rootfs folder, a zip, a tar or gzip-compressed tar, or a
 * plain settings file, and turns it into an ExtractedPackageInfo with guessed model, distribution
 * and tuners. ExtractSettingsAsync picks the reader by path type and extension; each reader stops
 * at the first settings file it finds, parses it with SettingsParser and hands the dictionary to
 * BuildPackageInfo. CreateVirtualBox then wraps the result as an EnigmaBox so a package can be
 * listed like a receiver. Failures yield null rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EnigmaSuite.Models;

namespace EnigmaSuite.Services
{
    /// <summary>
    /// Result of one extraction; Settings is the parsed dictionary itself, so its keys are
    /// case-insensitive.
    /// </summary>
    public class ExtractedPackageInfo
    {
        public string BoxName { get; set; } = string.Empty;
        public string ModelName { get; set; } = string.Empty;
        public string DistroName { get; set; } = string.Empty;
        public string SourceFilePath { get; set; } = string.Empty;
        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<TunerInfo> Tuners { get; set; } = new List<TunerInfo>();
    }

    public class RootfsPackageService
    {
        public static RootfsPackageService Shared { get; } = new RootfsPackageService();

        /// <summary>
        /// Runs on the thread pool. A directory is checked before files and a missing path returns
        /// null; files are routed by extension: "x.tar.gz" has extension ".gz" and goes to the tar
        /// reader, ".txt" or a file named "settings" is parsed directly, and any other extension
        /// returns null.
        /// </summary>
        public async Task<ExtractedPackageInfo?> ExtractSettingsAsync(string filePath)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // If path is a directory, treat it as a rootfs folder
                    if (Directory.Exists(filePath))
                    {
                        return ExtractFromDirectory(filePath);
                    }

                    if (!File.Exists(filePath)) return null;

                    string ext = Path.GetExtension(filePath).ToLowerInvariant();
                    if (ext == ".zip")
                    {
                        return ExtractFromZip(filePath);
                    }
                    else if (ext == ".tar" || ext == ".gz" || filePath.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) || filePath.EndsWith(".tar.bz2", StringComparison.OrdinalIgnoreCase))
                    {
                        return ExtractFromTar(filePath);
                    }
                    else if (ext == ".txt" || Path.GetFileName(filePath).Equals("settings", StringComparison.OrdinalIgnoreCase))
                    {
                        // Direct settings file
                        string text = File.ReadAllText(filePath, Encoding.UTF8);
                        var parsedDict = SettingsParser.Shared.Parse(text);
                        return BuildPackageInfo(filePath, parsedDict);
                    }
                }
                catch (Exception)
                {
                }
                return null;
            });
        }

        /// <summary>
        /// Probes three locations in order and uses the first that exists; the folder path, not the
        /// settings file, becomes the source, so the model fallback looks at the folder name.
        /// </summary>
        private ExtractedPackageInfo? ExtractFromDirectory(string dirPath)
        {
            string[] paths = new[]
            {
                Path.Combine(dirPath, "etc", "enigma2", "settings"),
                Path.Combine(dirPath, "settings"),
                Path.Combine(dirPath, "enigma2", "settings")
            };

            foreach (var p in paths)
            {
                if (File.Exists(p))
                {
                    string text = File.ReadAllText(p, Encoding.UTF8);
                    var parsedDict = SettingsParser.Shared.Parse(text);
                    return BuildPackageInfo(dirPath, parsedDict);
                }
            }
            return null;
        }

        private ExtractedPackageInfo? ExtractFromZip(string zipPath)
        {
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Separators are normalized and leading slashes removed so
                    // "rootfs\etc\enigma2\settings" and "/etc/enigma2/settings" both match, while
                    // a bare "settings" counts only at the archive root. The first matching entry
                    // in archive order wins; errors here reach the catch in ExtractSettingsAsync.
                    string name = entry.FullName.Replace('\\', '/').TrimStart('/');
                    if (name.EndsWith("etc/enigma2/settings", StringComparison.OrdinalIgnoreCase) || name.Equals("settings", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var stream = entry.Open())
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            string text = reader.ReadToEnd();
                            var parsedDict = SettingsParser.Shared.Parse(text);
                            return BuildPackageInfo(zipPath, parsedDict);
                        }
                    }
                }
            }
            return null;
        }

        private ExtractedPackageInfo? ExtractFromTar(string tarPath)
        {
            try
            {
                using (var fileStream = File.OpenRead(tarPath))
                {
                    Stream stream = fileStream;
                    // A path ending in ".gz" is read through a gzip decompressor, any other path
                    // as an uncompressed tar. With leaveOpen false, disposing the reader closes
                    // the decompressor and the file.
                    if (tarPath.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
                    {
                        stream = new GZipStream(fileStream, CompressionMode.Decompress);
                    }
                    // Note: bz2 is not decompressed here.

                    using (var reader = new System.Formats.Tar.TarReader(stream, leaveOpen: false))
                    {
                        System.Formats.Tar.TarEntry? entry;
                        while ((entry = reader.GetNextEntry()) != null)
                        {
                            string name = entry.Name.Replace('\\', '/').TrimStart('/');
                            if (name.EndsWith("etc/enigma2/settings", StringComparison.OrdinalIgnoreCase) || name.Equals("settings", StringComparison.OrdinalIgnoreCase))
                            {
                                // DataStream is null for entries without content, such as
                                // directories, and those entries are skipped; the name rule is the
                                // same as for zip.
                                if (entry.DataStream != null)
                                {
                                    using (var sr = new StreamReader(entry.DataStream, Encoding.UTF8))
                                    {
                                        string text = sr.ReadToEnd();
                                        var parsedDict = SettingsParser.Shared.Parse(text);
                                        return BuildPackageInfo(tarPath, parsedDict);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Example: config.misc.boxtype "vusolo4k" gives model "Vu+ solo4k" and BoxName "Vu+ solo4k
        /// (Paketti)". Tuners come from the config.Nims keys of the same dictionary.
        /// </summary>
        private ExtractedPackageInfo BuildPackageInfo(string sourcePath, Dictionary<string, string> dict)
        {
            string fileName = Path.GetFileName(sourcePath);
            
            // Deduce model & distro from keys
            string modelName = DeduceModel(dict, fileName);
            string distroName = DeduceDistro(dict);
            
            // Deduce tuners
            var tuners = SettingsParser.Shared.DeduceTuners(dict);

            return new ExtractedPackageInfo
            {
                BoxName = $"{modelName} (Paketti)",
                ModelName = modelName,
                DistroName = distroName,
                SourceFilePath = sourcePath,
                Settings = dict,
                Tuners = tuners
            };
        }

        public EnigmaBox CreateVirtualBox(ExtractedPackageInfo package)
        {
            // Create a logical local EnigmaBox representing the package
            return new EnigmaBox
            {
                Name = package.BoxName,
                Ip = "package://" + Path.GetFileName(package.SourceFilePath),
                Port = 0, // 0 port indicates a local file source, not a network box
                IsOnline = true, // Packages are always "available" locally
                Model = package.ModelName,
                Distro = package.DistroName,
                Tuners = package.Tuners
            };
        }

        #region Helpers

        /// <summary>
        /// Priority is config.misc.boxtype, then config.usage.model, then a brand prefix in the
        /// file name, then a fixed default. Trace: "vu_hd51_20260513_full.zip" matches
        /// "vu_hd51_20260513_full", since the dot ends the match, and is cleaned to "Vu+ hd51
        /// 20260513 full".
        /// </summary>
        private string DeduceModel(Dictionary<string, string> dict, string fileName)
        {
            // Check explicit config keys
            if (dict.TryGetValue("config.misc.boxtype", out string? boxType) && !string.IsNullOrWhiteSpace(boxType))
            {
                return CleanModelName(boxType);
            }
            if (dict.TryGetValue("config.usage.model", out string? usageModel) && !string.IsNullOrWhiteSpace(usageModel))
            {
                return CleanModelName(usageModel);
            }

            // Parse from filename e.g. "vu_hd51_20260513_full.zip" or "rootfs_gno8_hd.tar.gz"
            var regex = new Regex(@"(vu|dreambox|gigablue|octagon|zgemma|ax|mutant|formuler)[-_a-z0-9]+", RegexOptions.IgnoreCase);
            var match = regex.Match(fileName);
            if (match.Success)
            {
                return CleanModelName(match.Value);
            }

            return "Enigma2 Boksi";
        }

        /// <summary>
        /// Returns the first marker found while walking keys in dictionary order; within one key
        /// the check order is vti, openatv, blackhole, openpli. With no marker in any key the
        /// generic name is returned.
        /// </summary>
        private string DeduceDistro(Dictionary<string, string> dict)
        {
            foreach (var key in dict.Keys)
            {
                if (key.Contains("vti", StringComparison.OrdinalIgnoreCase)) return "VTi";
                if (key.Contains("openatv", StringComparison.OrdinalIgnoreCase)) return "OpenATV";
                if (key.Contains("blackhole", StringComparison.OrdinalIgnoreCase)) return "Black Hole";
                if (key.Contains("openpli", StringComparison.OrdinalIgnoreCase)) return "OpenPLi";
            }
            return "Enigma2";
        }

        /// <summary>
        /// Underscores and hyphens become spaces, and a leading "vu" not already followed by "+" is
        /// rewritten: "vu-uno4k" becomes "Vu+ uno4k", while "Vu+ Duo" is left as is.
        /// </summary>
        private string CleanModelName(string raw)
        {
            string clean = raw.Trim().Replace("_", " ").Replace("-", " ");
            if (clean.StartsWith("vu", StringComparison.OrdinalIgnoreCase) && !clean.StartsWith("vu+", StringComparison.OrdinalIgnoreCase))
                clean = "Vu+ " + clean.Substring(2).Trim();
            return clean;
        }

        #endregion
    }
}
