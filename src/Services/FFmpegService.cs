/*
 * Finds an ffmpeg.exe on the machine, can install one through WinGet, and runs it as a hidden
 * child process to turn boot-logo MVI bytes into a frozen WPF bitmap and an image file back into
 * MVI bytes. FindFFmpeg walks a fixed priority list, stops at the first file that exists and
 * stores it in FFmpegPath, which IsAvailable and both conversions read. Each conversion passes
 * data through uniquely named files in the temp folder, waits for FFmpeg to exit, reads output
 * only on exit code 0 and deletes its temp files in finally. Every failure is swallowed and
 * surfaces as null or false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using EnigmaSuite.Models;

namespace EnigmaSuite.Services
{
    public class FFmpegService
    {
        /// <summary>
        /// Process-wide instance; building it runs the full search once, which can include starting
        /// where.exe.
        /// </summary>
        public static FFmpegService Shared { get; } = new FFmpegService();

        public string? FFmpegPath { get; private set; }
        /// <summary>
        /// Checks the disk on every read, so a path found earlier reads as unavailable once the
        /// file is gone, and a null or empty path is always unavailable.
        /// </summary>
        public bool IsAvailable => !string.IsNullOrEmpty(FFmpegPath) && File.Exists(FFmpegPath);

        public FFmpegService()
        {
            FindFFmpeg();
        }

        /// <summary>
        /// Search order is process folder, application base folder, fixed install and
        /// package-manager folders, every ffmpeg.exe under the WinGet Packages tree, each directory
        /// of the process, user and machine PATH, then where.exe. The first hit ends the search; if
        /// nothing matches, a path that still exists, such as one set through SetCustomPath, is
        /// kept, and otherwise FFmpegPath is reset to null.
        /// </summary>
        public void FindFFmpeg()
        {
            // 1. Check directory of the current executable (Process.EXE)
            string? processDir = Path.GetDirectoryName(Environment.ProcessPath);
            // Environment.ProcessPath can be null, in which case no folder is known and this step
            // is skipped.
            if (!string.IsNullOrEmpty(processDir))
            {
                string exePath = Path.Combine(processDir, "ffmpeg.exe");
                if (File.Exists(exePath))
                {
                    FFmpegPath = exePath;
                    return;
                }
            }

            // 2. Check the application base directory
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string localPath = Path.Combine(baseDir, "ffmpeg.exe");
            if (File.Exists(localPath))
            {
                FFmpegPath = localPath;
                return;
            }

            // 3. Check known standard installation folders
            string[] standardPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\EnigmaSuite\ffmpeg.exe"),
                @"C:\ffmpeg\bin\ffmpeg.exe",
                @"C:\ffmpeg\ffmpeg.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WinGet\Links\ffmpeg.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"scoop\shims\ffmpeg.exe"),
                @"C:\ProgramData\chocolatey\bin\ffmpeg.exe"
            };

            foreach (string p in standardPaths)
            {
                if (File.Exists(p))
                {
                    FFmpegPath = p;
                    return;
                }
            }

            // 4. Dynamic WinGet packages scan
            string wingetPkgs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WinGet\Packages");
            if (Directory.Exists(wingetPkgs))
            {
                try
                {
                    // Recursive scan of every package folder; the first match in enumeration order
                    // is taken, and an access error in any subfolder ends the whole scan without a
                    // result.
                    string[] found = Directory.GetFiles(wingetPkgs, "ffmpeg.exe", SearchOption.AllDirectories);
                    if (found.Length > 0)
                    {
                        FFmpegPath = found[0];
                        return;
                    }
                }
                catch { }
            }

            // 5. Check system environment PATH directories
            string[] pathVars = new[]
            {
                Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Process) ?? "",
                Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? "",
                Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) ?? ""
            };

            // The user and machine PATH are read from the registry as well as the process copy, so
            // folders added by an installer after this process started, such as through
            // InstallFFmpegViaWingetAsync, are still found.
            foreach (var pathVar in pathVars)
            {
                // Trimming and dropping empty segments turns "C:\a;;C:\b " into two folders; the
                // inner catch skips only the one entry whose path is invalid.
                var dirs = pathVar.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var dir in dirs)
                {
                    try
                    {
                        string candidate = Path.Combine(dir, "ffmpeg.exe");
                        if (File.Exists(candidate))
                        {
                            FFmpegPath = candidate;
                            return;
                        }
                    }
                    catch { }
                }
            }

            // 6. Check global system PATH using the where command
            try
            {
                // Last resort: where.exe prints each match on its own line and exits 0 only when
                // something was found; only the first printed line is used, and only if that file
                // exists.
                var sInfo = new ProcessStartInfo
                {
                    FileName = "where.exe",
                    Arguments = "ffmpeg",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (var proc = Process.Start(sInfo))
                {
                    if (proc != null)
                    {
                        string whereOutput = proc.StandardOutput.ReadToEnd().Trim();
                        proc.WaitForExit(1000);
                        if (proc.ExitCode == 0)
                        {
                            string firstLine = whereOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                            if (File.Exists(firstLine))
                            {
                                FFmpegPath = firstLine;
                                return;
                            }
                        }
                    }
                }
            }
            catch { }

            if (!IsAvailable) FFmpegPath = null;
        }

        /// <summary>
        /// Runs winget without a window, waits for it with no timeout, then repeats the search; the
        /// result is whether an executable is now found, not winget's exit code, so an ffmpeg that
        /// was already present also yields true. If winget cannot be started the catch returns
        /// false.
        /// </summary>
        public async Task<bool> InstallFFmpegViaWingetAsync()
        {
            try
            {
                var sInfo = new ProcessStartInfo
                {
                    FileName = "winget",
                    Arguments = "install --id Gyan.FFmpeg.Essentials -e --accept-source-agreements --accept-package-agreements",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(sInfo))
                {
                    if (p != null)
                    {
                        await p.WaitForExitAsync();
                        FindFFmpeg();
                        return IsAvailable;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Accepts the path only if the file exists; otherwise the current value is kept.
        /// </summary>
        public void SetCustomPath(string path)
        {
            if (File.Exists(path))
            {
                FFmpegPath = path;
            }
        }

        /// <summary>
        /// Returns null whenever FFmpeg is missing, fails, exits non-zero or writes no file.
        /// </summary>
        public async Task<BitmapImage?> ConvertMviToImageAsync(byte[] mviBytes)
        {
            // Repeats the search before each decode so an executable installed since startup is
            // used.
            FindFFmpeg();
            if (!IsAvailable || FFmpegPath == null) return null;

            // A fresh GUID per file keeps concurrent conversions from sharing temp files.
            string tempMvi = Path.Combine(Path.GetTempPath(), $"mvi_in_{Guid.NewGuid():N}.mvi");
            string tempJpg = Path.Combine(Path.GetTempPath(), $"mvi_out_{Guid.NewGuid():N}.jpg");

            try
            {
                // Write MVI stream to temp file
                await File.WriteAllBytesAsync(tempMvi, mviBytes);

                // The mpegvideo demuxer is forced because the input is a raw MPEG video stream
                // with no container to probe; -vframes 1 with -update 1 writes only the first
                // frame to a single image file instead of a numbered sequence, and -y overwrites
                // without prompting.
                var sInfo = new ProcessStartInfo
                {
                    FileName = FFmpegPath,
                    Arguments = $"-y -f mpegvideo -i \"{tempMvi}\" -vframes 1 -update 1 -f image2 \"{tempJpg}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };

                using (var process = Process.Start(sInfo))
                {
                    if (process != null)
                    {
                        // Stderr is redirected, so it must be drained while FFmpeg runs; waiting
                        // for exit first could block FFmpeg once the pipe buffer fills.
                        var errorTask = process.StandardError.ReadToEndAsync();
                        await process.WaitForExitAsync();
                        await errorTask;
                        if (process.ExitCode == 0 && File.Exists(tempJpg))
                        {
                            byte[] jpgBytes = await File.ReadAllBytesAsync(tempJpg);
                            // Convert bytes to WPF BitmapImage safely
                            var bitmapImage = new BitmapImage();
                            using (var stream = new MemoryStream(jpgBytes))
                            {
                                bitmapImage.BeginInit();
                                // OnLoad decodes the whole image during EndInit, which lets the
                                // memory stream be disposed on return; Freeze makes the bitmap
                                // usable from threads other than the one that continues after the
                                // awaits.
                                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                                bitmapImage.StreamSource = stream;
                                bitmapImage.EndInit();
                                bitmapImage.Freeze();
                                return bitmapImage;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Cleanup temp files
                try { if (File.Exists(tempMvi)) File.Delete(tempMvi); } catch { }
                try { if (File.Exists(tempJpg)) File.Delete(tempJpg); } catch { }
            }
            return null;
        }

        /// <summary>
        /// Encodes one intra-coded MPEG-2 frame as a raw elementary stream; returns null when
        /// FFmpeg is unavailable, the source file is missing or the encode fails.
        /// </summary>
        public async Task<byte[]?> ConvertImageToMviAsync(string sourceImagePath, int width, int height, ScalingMode mode)
        {
            if (!IsAvailable || FFmpegPath == null || !File.Exists(sourceImagePath)) return null;

            // Pad fits the image inside the frame and fills the rest with black: a 1920x1080
            // source for 720x576 becomes 720x405 with about 85 black rows above and below. Crop
            // fills the frame and cuts the overflow from the center: the same source becomes
            // 1024x576, trimmed by 152 columns each side. Any other mode stretches to the exact
            // size.
            string tempMvi = Path.Combine(Path.GetTempPath(), $"mvi_gen_{Guid.NewGuid():N}.mvi");

            // Scaling and padding filters dependent on scaling mode
            string scaleFilter = mode switch
            {
                ScalingMode.Pad => $"scale={width}:{height}:force_original_aspect_ratio=decrease,pad={width}:{height}:(ow-iw)/2:(oh-ih)/2:black",
                ScalingMode.Crop => $"scale={width}:{height}:force_original_aspect_ratio=increase,crop={width}:{height}",
                _ => $"scale={width}:{height}" // Stretch to exact resolution
            };

            try
            {
                var sInfo = new ProcessStartInfo
                {
                    FileName = FFmpegPath,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };
                // Arguments go through ArgumentList so each is quoted on its own, which keeps a
                // source path with spaces intact. -loop 1 feeds the still image as a repeating
                // input, -g 1 makes every frame a keyframe and -vframes 1 stops after one frame.
                foreach (var arg in new[] { "-y", "-loop", "1", "-i", sourceImagePath, "-vf", scaleFilter, "-c:v", "mpeg2video", "-b:v", "15000k", "-minrate", "15000k", "-maxrate", "15000k", "-bufsize", "1000k", "-q:v", "1", "-g", "1", "-vframes", "1", "-f", "mpeg2video", tempMvi })
                {
                    sInfo.ArgumentList.Add(arg);
                }

                using (var process = Process.Start(sInfo))
                {
                    if (process != null)
                    {
                        // Stderr is drained before the wait for the same reason as in
                        // ConvertMviToImageAsync.
                        var errorTask = process.StandardError.ReadToEndAsync();
                        await process.WaitForExitAsync();
                        await errorTask;
                        if (process.ExitCode == 0 && File.Exists(tempMvi))
                        {
                            // The bytes are read into memory before finally deletes the file.
                            return await File.ReadAllBytesAsync(tempMvi);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try { if (File.Exists(tempMvi)) File.Delete(tempMvi); } catch { }
            }
            return null;
        }
    }
}
