/*
 * Copies a directory tree, keeping only files whose extension is in a given list, where ".*"
 * matches every extension. CopyAll copies the matching files at the top level and then recurses
 * into each subdirectory, both in parallel, using GetFiles to choose the files. GetFiles compares
 * extensions through ExtensionsComparer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace System.IO
{
    public static class EvvitorIOHelper

    {
        public static void CopyAll(this DirectoryInfo source, DirectoryInfo target, params string[] extensions)
        {
            // Paths are compared ignoring case, so copying a directory onto itself returns without
            // doing anything.
            if (source.FullName.ToLower() == target.FullName.ToLower())
            {
                return;
            }

            // Check if the target directory exists, if not, create it.
            if (!target.Exists)
            {
                target.Create();
            }

            // Copy each file into it's new directory.
            Parallel.ForEach(source.GetFiles(SearchOption.TopDirectoryOnly, extensions), fi =>
            {
                // The true argument overwrites files already present in the target.
                fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
            });


            // Copy each subdirectory using recursion.
            Parallel.ForEach(source.GetDirectories(), diSourceSubDir =>
            {
                // Every source subdirectory is created in the target, even one that holds no
                // matching files.
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir, extensions);
            });
        }

        public static IEnumerable<FileInfo> GetFiles(this DirectoryInfo dir, SearchOption option,
                                                     params string[] extensions)
        {
            // A null list throws, while an empty list matches no file.
            if (extensions == null)
            {
                throw new ArgumentNullException("extensions");
            }
            // FileInfo.Extension keeps the dot, so "report.TXT" gives ".TXT", which matches ".txt"
            // because the comparer ignores case.
            return
                dir.EnumerateFiles("*", option)
                   .Where(f => extensions.Contains(f.Extension, new ExtensionsComparer()));
        }


        private class ExtensionsComparer : IEqualityComparer<string>
        {
            public bool Equals(string x, string y)
            {
                // ".*" on either side counts as a match for any extension.
                if (x == ".*" || y == ".*")
                {
                    return true;
                }
                return x.Equals(y, StringComparison.InvariantCultureIgnoreCase);
            }

            public int GetHashCode(string obj)
            {
                return obj.GetHashCode();
            }
        }
    }
}
