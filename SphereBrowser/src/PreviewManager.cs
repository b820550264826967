/*
 * Keeps a disk cache of PNG thumbnails in a subfolder of the system temp directory, with a
 * SearchResults subfolder for search entities. Two dictionaries keyed by path track it: one holds
 * thumbnails known to exist, the other holds paths already generated or attempted. Lookups take
 * the inherited reader lock and additions take the writer lock. ResolutionForAngle picks a
 * thumbnail size from an angle using the low-res or high-res table. BunchUpdate extracts one large
 * thumbnail and downsamples it to every available size.
 */
using System.IO;
using System.Drawing;
using System;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Collections.Generic;
using XnaUtils;
using System.Drawing.Drawing2D;

namespace SphereBrowser
{
    class PreviewManager : SharedResource
    {
        public void ToggleHires()
        {
            m_bHires = !m_bHires;
        }
        /// <summary>
        /// Returns the size at the first index whose angle threshold exceeds p_angle, or the last
        /// size when no threshold does; in low-res mode an angle of 20 stops at threshold 25 and
        /// gives 256, and in high-res mode 70 passes every threshold and gives 2048.
        /// </summary>
        public int ResolutionForAngle(float p_angle)
        {
            int i;

            int[] resol = m_sizesLR;
            int[] angle = m_anglesLR;
            if (m_bHires)
            {
                resol = m_sizesHR;
                angle = m_anglesHR;
            }
            
            for (i = 0; i < angle.Length; i++)
            {
                if (p_angle < angle[i])
                    break;
            }
            if(i < angle.Length) return resol[i];
            return resol[i - 1];
        }
        string m_tempPath;
        string m_searchPath;
        /// <summary>
        /// Thumbnail paths known to exist on disk, seeded from both folders at construction; only
        /// the keys matter.
        /// </summary>
        Dictionary<string, bool> m_tempDirCache = new Dictionary<string,bool>();
        /// <summary>
        /// Paths already generated or attempted; BunchUpdate skips these, so each size is tried
        /// once.
        /// </summary>
        Dictionary<string, bool> m_updateCache = new Dictionary<string,bool>();

        Extractor m_extractor = new Extractor();

        /// <summary>
        /// Index i of an angle table selects index i of the matching size table.
        /// </summary>
        int[] m_sizesLR = {64, 128, 256, 512, 1024};
        int[] m_anglesLR = {5, 15, 25, 45, 60};
        int[] m_sizesHR = {64, 128, 256, 512, 1024, 2048};
        int[] m_anglesHR = { 5, 10, 20, 35, 50, 60 };
        bool m_bHires = false;

        /// <summary>
        /// Characters stripped from the front of names that start with "$$$" before extraction.
        /// </summary>
        char[] m_dollars = {'$'};
        public PreviewManager(string p_SubPath)
        {
            string tempRootPath = System.IO.Path.GetTempPath();

            m_tempPath = System.IO.Path.Combine(tempRootPath, p_SubPath);
            if (!Directory.Exists(m_tempPath))
            {
                DirectoryInfo dir = Directory.CreateDirectory(m_tempPath);
                Debug.Assert(dir != null);
                // If the folder cannot be created, the root temp path is used instead.
                if (dir == null) m_tempPath = tempRootPath;
            }

            m_searchPath = Path.Combine(m_tempPath, "SearchResults");
            if (!Directory.Exists(m_searchPath))
            {
                DirectoryInfo dir = Directory.CreateDirectory(m_searchPath);
                Debug.Assert(dir != null);
                if (dir == null) m_searchPath = tempRootPath;

            }

            //Add the temp and search result dirs to the cache
            ParsePath(m_tempPath);
            // Files present at startup count as cached and are not regenerated unless forced.
            ParsePath(m_searchPath);
        }
        internal int[] AvailableSizes
        {
            get
            {
                return m_bHires ? m_sizesHR : m_sizesLR;
            }
        }
        /// <summary>
        /// Records the full path of each top-level file; Directory.GetFiles prefixes the folder
        /// path, so the keys have the same form as GenerateThumbPath output.
        /// </summary>
        void ParsePath(string p_path)
        {
            if (String.IsNullOrEmpty(p_path)) return;
            string[] fileList = Directory.GetFiles(p_path);

            foreach (string file in fileList)
            {
                m_tempDirCache.Add(file, true);
            }
        }
        /// <summary>
        /// The name is the escaped file name, an underscore, the size and .png, for example
        /// name_512.png, placed in the search or temp folder.
        /// </summary>
        internal string GenerateThumbPath(string p_FileName, int p_resol, bool p_bSearch)
        {
            string fileNameValid = HTMLUtils.URLSpecialCharReplace(p_FileName);
            if (p_bSearch)
                return Path.Combine(m_searchPath, fileNameValid + "_" + p_resol.ToString() + ".png");
            else
                return Path.Combine(m_tempPath, fileNameValid + "_" + p_resol.ToString() + ".png");
        }
        internal bool IsInCacheTS(string p_FileName, int p_resol, bool p_bSearch)
        {
            bool retVal;
            string path;
            using (this.ReaderLock)
            {
                path = GenerateThumbPath(p_FileName, p_resol, p_bSearch);
                retVal = m_tempDirCache.ContainsKey(path);
            }
            return retVal;
        }
        internal bool IsUpdated(string p_FileName, int p_resol, bool p_bSearch)
        {
            bool retVal;
            using (this.ReaderLock)
            {
                retVal = m_updateCache.ContainsKey(GenerateThumbPath(p_FileName, p_resol, p_bSearch));
            }
            return retVal;
        }
        /// <summary>
        /// Unless p_bForce is set, a path already in the existing-thumbnail cache counts as success
        /// without extraction; the path is returned through p_thumbPath in every case.
        /// </summary>
        bool GeneratePreview(string p_FileName, int p_resol, bool p_bForce, bool p_bSearch, out string p_thumbPath)
        {
            p_thumbPath = GenerateThumbPath(p_FileName, p_resol, p_bSearch);

            //First check whether a capture of this file with the resol does exist
            if (!(p_bForce) && m_tempDirCache.ContainsKey(p_thumbPath)) return true;

            bool bRetVal = true;
            System.Drawing.Image image = null;
            try
            {
                // On a successful save the path goes into both caches; any exception returns false
                // after disposing a partly loaded image.
                Extractor.SaveThumbnailImage(p_FileName, p_resol, p_thumbPath, ref image);
                AddToTempTS(p_thumbPath);
                AddToUpdateTS(p_thumbPath);
            }
            catch (Exception)
            {
                if (image != null)
                {
                    image.Dispose();
                    image = null;
                }
                bRetVal = false;
            }
            if (image != null)
            {
                image.Dispose();
                image = null;
            }
            return bRetVal;
        }
        /// <summary>
        /// Never enlarges, because the scale is capped at 1; a 2048 by 1024 image in a 512 by 682
        /// box gets scale min(1, 0.25, 0.67) = 0.25 and is saved as 512 by 256, and each side stays
        /// at least 1 pixel.
        /// </summary>
        public bool DownSample(System.Drawing.Image p_img, string p_Target, int p_newWidth, int p_newHeight)
        {
            // the picture keeps its shape inside the box
            float scale = Math.Min(1f, Math.Min((float)p_newWidth / p_img.Width, (float)p_newHeight / p_img.Height));
            int width = Math.Max(1, (int)(p_img.Width * scale));
            int height = Math.Max(1, (int)(p_img.Height * scale));
            try
            {
                using (System.Drawing.Image im = new Bitmap(width, height, p_img.PixelFormat))
                using (Graphics g_im = Graphics.FromImage(im))
                {
                    g_im.CompositingQuality = CompositingQuality.HighQuality;
                    g_im.SmoothingMode = SmoothingMode.HighQuality;
                    g_im.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    Rectangle toRect = new Rectangle(0, 0, width, height);
                    g_im.DrawImage(p_img, toRect);
                    im.Save(p_Target, System.Drawing.Imaging.ImageFormat.Png);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Duplicates are ignored, so repeated calls for the same path are harmless.
        /// </summary>
        void AddToTempTS(string p_path)
        {
            using (this.WriterLock)
            {
                if (!m_tempDirCache.ContainsKey(p_path))
                {
                    m_tempDirCache.Add(p_path, true);
                }
            }
        }
        void AddToUpdateTS(string p_path)
        {
            using (this.WriterLock)
            {
                if (!m_updateCache.ContainsKey(p_path))
                {
                    m_updateCache.Add(p_path, true);
                }
            }
        }
        internal void BunchUpdate(string p_fileName, bool p_bSearch)
        {
            int[] resol = m_bHires ? m_sizesHR : m_sizesLR;
            // Walks sizes from largest to smallest, so the first successful extraction gives the
            // biggest source for downsampling.
            for (int i = resol.Length - 1; i >= 0; i--)
            {
                string fullpath = GenerateThumbPath(p_fileName, resol[i], p_bSearch);
                if (IsUpdated(p_fileName, resol[i], p_bSearch))
                {
                    continue;
                }

                Image image = null;
                // The path is marked as updated before extraction, so a size that fails is not
                // retried on later calls.
                AddToUpdateTS(fullpath);
                try
                {
                    string realName = p_fileName;
                    // Only the extraction name loses its leading '$' characters; thumbnail paths
                    // keep the original name, so cache keys stay tied to p_fileName.
                    if(p_fileName.StartsWith("$$$"))
                        realName = p_fileName.TrimStart(m_dollars);

                    if (!Extractor.SaveThumbnailImage(realName, resol[i], fullpath, ref image))
                    {
                        // A false result or an exception moves on to the next smaller size.
                        continue;
                    }
                }
                catch (Exception)
                {
                    continue;
                }
                if (image == null)
                {
                    // Returns without writing other sizes if extraction reports success but yields
                    // no image.
                    return;
                }

                AddToTempTS(fullpath);
                for (int j = resol.Length - 1; j >= 0; j--)
                {
                    string newThumbPath = GenerateThumbPath(p_fileName, resol[j], p_bSearch);
                    // Each target box is the size wide and a third taller, for example 512 by 682;
                    // this pass also rewrites the size just extracted.
                    if (DownSample(image, newThumbPath, resol[j], resol[j] * 4 / 3))
                    {
                        AddToTempTS(newThumbPath);
                    }
                    else
                    {
                        // The first failed write stops the loop, so that size and the smaller ones
                        // are neither written nor marked updated by this pass.
                        break;
                    }
                    AddToUpdateTS(newThumbPath);
                }

                image.Dispose();
                // Only one extraction happens per call; every other size comes from that single
                // image.
                return;
            }
        }
    }
}
