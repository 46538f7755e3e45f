/*
 * Identifies an application as a folder plus the path of its main executable inside it, written as
 * an id of the form 'appname:path'. Ids are parsed by splitting at the first colon.
 * DetectFromFolder builds an id by searching the folder root in three stages: a file named like
 * the folder, then a single file of the wanted executable type, then preferred hardcoded names.
 * Each stage returns as soon as it succeeds, and the search throws PramException when none does.
 */
using NiceIO;
using Pram.Exceptions;
using System;
using System.Linq;

namespace Pram
{
    public class FolderWithExeApplicationId
    {
        //in order of preference!
        public static readonly string[] DetectionCandidateFilenames = new[] { "program", "test", "_test" };

        //when we fall back to detecting all files at the root folder with an expected extension (and the correct executable type) it's possible multiple suitable files are found.
        //in this case we exclude files with the same extension as known linkable extensions (.so, .dll...).  This still has a failure mode of multiple "obvious" candidates being
        //in the folder we are detecting in, but it should have a much lower rate of detection failure in practice
        public static readonly string[] DetectionDefaultBlockedExtensions = new[] { "so", "dll", "lib", "a", "obj", "dylib", "o" };

        public string ApplicationName { get; }
        public NPath PathWithinApp { get; }

        /// <summary>
        /// Throws PramException when the id has no colon; the static TryParse tests an id without
        /// throwing.
        /// </summary>
        public FolderWithExeApplicationId(ApplicationId applicationId)
        {
            if (!TryParse(applicationId, out var appName, out var path))
                throw new PramException($"Invalid application ID for a folder with executable '{applicationId}'. " +
                                        "Expected format is 'appname:path/within/app/to/exe");

            ApplicationName = appName;
            PathWithinApp = path;
        }

        public FolderWithExeApplicationId(string applicationName, NPath pathWithinApp)
        {
            ApplicationName = applicationName;
            PathWithinApp = pathWithinApp;
        }

        public static bool TryParse(ApplicationId applicationId, out FolderWithExeApplicationId result)
        {
            if (TryParse(applicationId, out string appName, out var path))
            {
                result = new FolderWithExeApplicationId(appName, path);
                return true;
            }
            result = null;
            return false;
        }

        /// <summary>
        /// Splits at the first colon only, so 'game:bin/run:x' gives name 'game' and path
        /// 'bin/run:x'; with no colon both outputs are null and it returns false. An empty name
        /// before the colon is still accepted.
        /// </summary>
        static bool TryParse(ApplicationId applicationId, out string applicationName, out NPath executablePathWithinApp)
        {
            var id = applicationId.ToString();
            var separatorIndex = id.IndexOf(':');
            if (separatorIndex == -1)
            {
                applicationName = null;
                executablePathWithinApp = null;
                return false;
            }

            applicationName = id.Substring(0, separatorIndex);
            executablePathWithinApp = id.Substring(separatorIndex + 1, id.Length - separatorIndex - 1);
            return true;
        }

        /// <summary>
        /// Wraps the single extension in an array; the default empty string makes stage one look
        /// for the bare folder name and stage two consider every root file.
        /// </summary>
        public static ApplicationId DetectFromFolder(NPath applicationPath, ExecutableFileType fileType, string platformExecutableExtension = "", string[] additionallyExcludedExtensions = null)
        {
            return DetectFromFolder(applicationPath, fileType, new[] {platformExecutableExtension}, additionallyExcludedExtensions);
        }
        
        public static ApplicationId DetectFromFolder(NPath applicationPath, ExecutableFileType fileType, string[] platformExecutableExtensions, string[] additionallyExcludedExtensions = null)
        {
            using (new Profile.Block("Detect FolderWithExe application id"))
            {
                // Throws if the folder is missing; making the path absolute lets FileName give the
                // real folder name even for a relative input.
                applicationPath.ThrowIfNotExist();
                applicationPath = applicationPath.MakeAbsolute();

                var folderName = applicationPath.FileName;
                
                //there is always the one true file logic
                foreach (var extension in platformExecutableExtensions)
                {
                    // Stage one, per extension in order: folder 'Game' with extension 'exe' tries
                    // 'Game/Game.exe', and an empty extension tries 'Game/Game'; a hit returns
                    // 'Game:Game.exe' without checking the file's executable type.
                    var sameFolderNameAsAppFolder = applicationPath.Combine(folderName);
                    if (!string.IsNullOrEmpty(extension)) sameFolderNameAsAppFolder = $"{sameFolderNameAsAppFolder}.{extension}";
                    
                    if (sameFolderNameAsAppFolder.FileExists())
                    {
                        Log.Line("Found file with same name as folder, assuming this is the main executable!", LogLevel.Verbose);
                        return $"{folderName}:{sameFolderNameAsAppFolder.FileName}";
                    }
                    
                    Log.Line($"No file found at {sameFolderNameAsAppFolder}", LogLevel.Verbose);
                }
            
                var blockedExtensions = DetectionDefaultBlockedExtensions.Concat(additionallyExcludedExtensions ?? Array.Empty<string>());
                // Stage two lists only the root folder, not subfolders. It drops files with a
                // blocked extension and removes duplicates from overlapping patterns, since an
                // empty extension matches everything. It keeps only files whose read executable
                // type equals fileType.
                var candidateFiles = platformExecutableExtensions.SelectMany(extension => applicationPath.Files(string.IsNullOrEmpty(extension) ? "*" : $"*.{extension}", false)).Where(f => !blockedExtensions.Any(f.HasExtension)).Distinct().Where(f => ExecutableFileTypeDetection.ReadExecutableFileType(f) == fileType).ToArray();
                
                // Exactly one survivor is taken as the executable; zero or several fall through to
                // the name-based stage.
                if (candidateFiles.Length == 1)
                {
                    Log.Line($"Only a single file was found with the an expected executable extension ({platformExecutableExtensions.InQuotes().SeparateWithComma()}) and executable type ({fileType}), assuming this is the main executable", LogLevel.Verbose);
                    return $"{folderName}:{candidateFiles[0].FileName}";
                }

                Log.Line($"There is no single unique file at the folder root that has an expected executable extension ({platformExecutableExtensions.InQuotes().SeparateWithComma()}) and executable type ({fileType})", LogLevel.Verbose);

                foreach (var extension in platformExecutableExtensions)
                {
                    // Stage three: for each extension in order, tries 'program', 'test' and
                    // '_test' with that extension and returns the first one found among the
                    // stage-two candidates, so extension order outranks name order; with no
                    // candidates nothing can match and the method throws.
                    var hardcodedCandidateFiles = DetectionCandidateFilenames.Select(c => new NPath(c).ChangeExtension(extension)).ToArray();
                    var detectedFile = hardcodedCandidateFiles.FirstOrDefault(c => candidateFiles.Any(file => file.FileName == c));
                    if (detectedFile != null)
                    {
                        Log.Line($"Found top level file that matches one of the hardcoded candidate names. ({hardcodedCandidateFiles.InQuotes().SeparateWithComma()})", LogLevel.Verbose);
                        return $"{folderName}:{detectedFile}";
                    }   
                    
                    Log.Line($"Did not find a top level file that matches any of the hardcoded candidate names. ({hardcodedCandidateFiles.InQuotes().SeparateWithComma()})", LogLevel.Verbose);
                }

                throw new PramException("Unable to determine main executable in " + applicationPath.InQuotes());
            }
        }
    }
}
