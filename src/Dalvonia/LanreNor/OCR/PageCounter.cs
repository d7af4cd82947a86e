/*
 * Estimates how many pages a PDF or TIFF file has through one shared instance. GetPageCount
 * chooses a reader by file extension: PDFs are counted with regular-expression searches over the
 * raw file text, and TIFFs by their page frames. Read failures, zero counts and other file types
 * all yield 1.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;

namespace LanreNor.OCR
{
    public sealed class PageCounter
    {
        private PageCounter()
        {
        }

        private static object _syncLock = new object();

        private static PageCounter _instance = null;

        /// <summary>
        /// Creates the single instance lazily under a lock, so concurrent first calls share one
        /// object.
        /// </summary>
        public static PageCounter GetInstance()
        {
            lock (_syncLock)
            {
                if (_instance == null)
                {
                    _instance = new PageCounter();
                }
            }
            return _instance;
        }

        public int GetPageCount(string path)
        {
            FileInfo fileInfo = new FileInfo(path);
            int pageCount = 0;

            try
            {
                // The extension is lower-cased and trimmed of dots and spaces, so ".PDF" becomes
                // "pdf"; any other type leaves pageCount at 0.
                switch (fileInfo.Extension.ToLower().Trim(new char[] { ' ', '.' }))
                {
                    case "pdf":
                        pageCount = GetNumberOfPagesPDF(path);
                        break;

                    case "tif":
                    case "tiff":
                        pageCount = GetNumberOfPagesTiff(path);
                        break;
                }
            }
            catch (Exception)
            {
            }

            // An exception from either reader leaves pageCount at 0, which, like a zero result,
            // becomes 1.
            return pageCount <= 0 ? 1 : pageCount;
        }

        /// <summary>
        /// Matches "/Type /Page" objects; "[^s]" rules out "/Type /Pages" nodes but also requires
        /// one more character after the name.
        /// </summary>
        static readonly Regex _pagePattern = new Regex("/Type\\s*/Page[^s]");

        static readonly Regex _numPattern = new Regex(@"\/N\s+([0-9]+)/");

        static readonly Regex _countPattern = new Regex(@"\/Count\s+([0-9]+)");

        private static int GetNumberOfPagesPDF(string path)
        {
            using (StreamReader reader = new StreamReader(File.OpenRead(path)))
            {
                string documentContent = reader.ReadToEnd();

                // Counting page objects is tried first, and any nonzero count is returned at once.
                MatchCollection pageExpMatches = _pagePattern.Matches(documentContent);
                if (pageExpMatches.Count > 0)
                {
                    return pageExpMatches.Count;
                }

                int numberOfPages = 0;
                int countOfPages = 0;

                Match numExpMatch = _numPattern.Match(documentContent);
                if (numExpMatch.Success)
                {
                    try
                    {
                        numberOfPages = int.Parse(numExpMatch.Groups[1].ToString());
                    }
                    catch (Exception)
                    {
                    }
                }

                // Otherwise the largest "/Count" value is taken; for example, /Count 3 and /Count
                // 10 give 10. A value too large for int is skipped.
                MatchCollection countExpMatches = _countPattern.Matches(documentContent);
                if (countExpMatches.Count > 0)
                {
                    for (int i = 0; i < countExpMatches.Count; i++)
                    {
                        try
                        {
                            int count = int.Parse(countExpMatches[i].Groups[1].ToString());
                            if (count > countOfPages)
                            {
                                countOfPages = count;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // With no usable /Count, the first "/N n/" value is returned, or 0 if there is
                // none.
                return countOfPages == 0 ? Math.Max(numberOfPages, countOfPages) : countOfPages;
            }
        }

        private static int GetNumberOfPagesTiff(string path)
        {
            int count = 0;
            // The image is disposed after the frame count is read, which releases the file.
            using (Image tiffImage = Image.FromFile(path))
            {
                count = tiffImage.GetFrameCount(System.Drawing.Imaging.FrameDimension.Page);
            }
            return count;
        }
    }
}
