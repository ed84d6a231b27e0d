/*
 * Moves one file into an output folder by copying it, with overwrite, and then deleting the
 * source. Start reports success only when the source existed and the copy completed. Any exception
 * is logged and gives false, and the source stays where it was. The string helpers find a
 * substring and strip a leading prefix up to an underscore.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;

namespace Turbine_Printer
{
    public class FileMover
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public bool Start(string file_path, string output_folder, bool renameFile)
        {
            // The output folder is created first, even when the source file then turns out to be
            // missing.
            CreateOutputFolder(output_folder);
            string file_name = Path.GetFileName(file_path);
            bool copied = false;
            // The path is joined with "/" rather than Path.Combine; Windows file APIs accept a
            // forward slash.
            string local_path = output_folder + "/" + file_name;

            if (File.Exists(file_path))
            {
                try
                {
                    log.DebugFormat("File found, starting transfer of: {0}", file_path);
                    if (renameFile)
                    {
                        // RemoveCalderaId returns the file name part of file_path, or an empty
                        // string for a blank path.
                        string renamed_file = RemoveCalderaId(file_path);
                        local_path = output_folder + "/" + renamed_file;
                    }
                    // Copying and then deleting, instead of calling File.Move, lets a file of the
                    // same name already in the output folder be overwritten.
                    copied = CopyFile(file_path, local_path);
                    if (copied)
                    {
                        // The source is deleted only after a successful copy, so a failed copy
                        // never loses the source.
                        DeleteFile(file_path);
                        return true;
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    log.DebugFormat("Caught error, retrying move later: {0}", ex.Message);
                    return false;
                }
            }
            return false;
        }
      private string RemoveCalderaId(string filePath) {
        if (!String.IsNullOrWhiteSpace(filePath))
        {
            return Path.GetFileName(filePath);
        }
        else
        {
            return string.Empty;
        }
      }

         /// <summary>
         /// Returns the text after the first stopAt: "123_sheet.plt" gives "sheet.plt". With no
         /// match, IndexOfNth gives -1, charLocation becomes 0 and the result is empty, as it is
         /// for blank text.
         /// </summary>
         private string RemoveLeadingString(string text, string stopAt = "_")
        {
            if (!String.IsNullOrWhiteSpace(text))
            {
                int charLocation = IndexOfNth(text, stopAt, 0) + 1;
                if (charLocation > 0)
                {
                    return text.Substring(charLocation);
                }
            }
            return String.Empty;
        }

      /// <summary>
      /// nth counts from zero. For "a_b_c" and "_", nth 0 gives 1, and nth 1 searches again from
      /// index 2 and gives 3. Running out of matches gives -1.
      /// </summary>
      public int IndexOfNth(string str, string value, int nth = 0) {
            if (nth < 0)
                throw new ArgumentException("Can not find a negative index of substring in string. Must start with 0");

            int offset = str.IndexOf(value);
            for (int i = 0; i < nth; i++)
            {
                if (offset == -1) return -1;
                offset = str.IndexOf(value, offset + 1);
            }
            return offset;
        }

        private string CreateOutputFolder(string output_folder)
        {
            if (!Directory.Exists(output_folder))
            {
                Directory.CreateDirectory(output_folder);
            }
            return output_folder;
        }

        private bool CopyFile(string file_path, string local_path)
        {
            log.DebugFormat("Copying file to: {0}", local_path);
            // Existence is checked again because the source can vanish after Start's check. The
            // true flag tells File.Copy to overwrite an existing target.
            if (File.Exists(file_path))
            {
                File.Copy(file_path, local_path, true);
                log.DebugFormat("Finished copying file to: {0}", local_path);
                return true;
            }
            log.DebugFormat("File not found to copy: " + file_path);
            return false;
        }

        private void DeleteFile(string file_path)
        {
            log.DebugFormat("Deleting file: {0}", file_path);
            // A source that is already gone is skipped without an error.
            if (File.Exists(file_path))
            {
                File.Delete(file_path);
            }
        }
    }
}
