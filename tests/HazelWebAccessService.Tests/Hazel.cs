/*
 * Gives tests two helpers: Hazel.Invoke calls an instance method of any visibility by name, and
 * WorkDir switches the current directory to a new temporary folder, copies Blank.jpg into a fixed
 * Program Files images folder, builds small JPEG pictures, reads back *Log.txt files, and restores
 * the previous directory on Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace HazelWebAccessService.Tests
{
    /// <summary>Reaches FileManager's private members the way its timer does.</summary>
    public static class Hazel
    {
        public static object Invoke(object target, string method, params object[] args)
        {
            // A lookup by name alone throws AmbiguousMatchException for an overloaded method and
            // returns null when nothing matches.
            var info = target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            // Unwrapping TargetInvocationException lets a caller see the invoked method's own
            // exception type.
            try { return info.Invoke(target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }
    }

    /// <summary>A fresh working directory for the service's log and picture files.</summary>
    public sealed class WorkDir : IDisposable
    {
        private readonly string previous = Environment.CurrentDirectory;
        /// <summary>
        /// The N format gives 32 hex digits with no dashes, so each instance gets a distinct folder
        /// under the temp path.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "hazel-" + Guid.NewGuid().ToString("N"));

        public WorkDir()
        {
            Directory.CreateDirectory(Path);
            // Relative paths used during the test resolve against this folder, which is where Log
            // looks for *Log.txt files.
            Environment.CurrentDirectory = Path;
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // The product upload test compares a cloud picture byte for byte with the file at this
            // target path.
            File.Copy(System.IO.Path.Combine(bin, "Images", "Blank.jpg"), @"C:\Program Files\Hazel\Images\ProductID\Blank.jpg");
        }

        /// <summary>A small JPEG picture, as the point-of-sale program stores them.</summary>
        public static byte[] Picture(int width)
        {
            // The height is fixed at 10; tests read the width back after a round trip to tell
            // pictures apart, for example 24 for a logo and 32 for a product.
            using (var bitmap = new System.Drawing.Bitmap(width, 10))
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        public string Log()
        {
            // Every matching file is concatenated, so a test can search the text without knowing
            // the log file's exact name.
            return string.Concat(Directory.GetFiles(Path, "*Log.txt").Select(File.ReadAllText));
        }

        public void Dispose()
        {
            // Restoring the directory captured at construction keeps later tests from resolving
            // relative paths inside this folder.
            Environment.CurrentDirectory = previous;
        }
    }
}
