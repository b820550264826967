using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using System.IO;

using XnaUtils;
using PhysicsManagement;

using System.Windows.Forms;
using XNAExtras;



namespace SphereBrowser
{
    internal class LabelLayoutStrategy : ILabelLayoutStrategy
    {
        public LabelLayoutStrategy(XnaSM.ISceneManager p_sceneManager, GraphicsDevice p_device)
        {
            m_abbreviationDictionary = new Dictionary<string, string>(100);
            FillAbbreviationDictionary();

            m_sceneManager = p_sceneManager;
            m_device = p_device;

            // hard code in some possible sizes
            m_fontNormal = ResourceCache.GetGlobalInstance().CreateFont(m_device, @"Segoe_ui_14.xml");
            m_fontSmall = ResourceCache.GetGlobalInstance().CreateFont(m_device, @"Segoe_ui_12.xml");
            m_fontTiny = ResourceCache.GetGlobalInstance().CreateFont(m_device, @"Segoe_ui_10.xml");
        }

        private void FillAbbreviationDictionary()
        {
            for (int id = 0; id < AbbrevDictArray.GetLength(0); id++)
            {
                m_abbreviationDictionary.Add(AbbrevDictArray[id, 0], AbbrevDictArray[id, 1]);
            }
        }




        public void UpdateAllEntityLabels(Entity[] p_entities, DirEntity p_activeFolder, XnaUtils.CameraData p_cameraData, Entity p_highLightEntity)
        {
            lock (this)
            {
                // old visibility status 
                bool[] labelOldVisibilities = new bool[p_entities.Length];

                float sumOfLabelDistances = 0; // to calc average dist of labels being displayed
                int numOfLabels = 0;           // to figure average
              

                m_cameraPos = p_cameraData.EyeLocation;
                m_cameraProjectionMx = p_cameraData.ProjectionMx;
                m_cameraViewMx = p_cameraData.ViewMx;


                float minSqrDistFromCameraToActiveFolder = 0;
                if (p_activeFolder != null)
                    minSqrDistFromCameraToActiveFolder = (m_cameraPos - p_activeFolder.Pos).LengthSquared();

                for (int id = 0; id < p_entities.Length; id++)
                {
                    Entity i_entity = p_entities[id];
                    labelOldVisibilities[id] = i_entity.IsLabelVisible;

                    // nobody's going to see it, so just dont
                    i_entity.IsLabelVisible = false;

                    // do we know what we'll be displaying?
                    if (p_activeFolder == null)
                        continue;

                    // is it invisible at its current level of detail?
                    bool b_isInvisible = LODHelper.IsInvisible(i_entity.CurrentLOD);
                    if (b_isInvisible) continue;

                    // is it currently displayed?
                    bool b_isInStack = false;                 // one of the parents
                    bool b_isCurrentRing = false;             // on active ring, but inactive
                    bool b_isOnlyActiveChild = false;         // direct child of the active folder
                    int i_ringDistance = 0;

                    // quick first check
                    if (i_entity == p_activeFolder) b_isCurrentRing = true;
                    else if(i_entity.Parent != null && i_entity.Parent == p_activeFolder) b_isOnlyActiveChild = true;
                    // check if it is on stack
                    else if (i_entity is DirEntity)
                    {
                        DirEntity i_parentEntity = p_activeFolder;
                        while (i_parentEntity != null)
                        {
                            if (i_entity == i_parentEntity)
                            {
                                b_isInStack = true;
                                break;
                            }
                            i_parentEntity = i_parentEntity.Parent as DirEntity;

                            i_ringDistance++;
                        }
                    }

                    if ((b_isCurrentRing || b_isOnlyActiveChild || b_isInStack || i_entity == p_highLightEntity))
                    {
                        // avoid distant ghost items
                        if (b_isOnlyActiveChild)
                        {
                            float i_sqrDistFromCameraToEntity;

                            i_sqrDistFromCameraToEntity = (m_cameraPos - i_entity.Pos).LengthSquared();
                            if (i_sqrDistFromCameraToEntity > minSqrDistFromCameraToActiveFolder)
                                continue;
                        }

                        numOfLabels++;

                        // All checks passed, show me
                        i_entity.IsLabelVisible = true;

                        if (i_entity is FileEntity)
                        {
                            i_entity.LabelPosition = i_entity.Pos + i_entity.EstimatedSize * new Vector3(0f, -0.5f, 0f);
                        }
                        else
                        {
                            if (b_isCurrentRing)
                            {
                                // currently exploring up by top. Display label on the right side of the current circle
                                Vector3 i_left = Vector3.Normalize(i_entity.Pos - m_cameraPos);

                                i_entity.LabelPosition = i_entity.Pos - i_entity.EstimatedSize * 1.5f * i_left;

                                m_sceneManager.SetLabelAlignment(i_entity.URL, XnaSM.Label3DAlignment.LeftXBottomY);
                            }
                            else if (b_isInStack)
                            {
                                Vector3 i_direction = Vector3.Normalize(new Vector3(0f, -1f, 0f) + new Vector3(1f, 0f, 0f));
                                i_entity.LabelPosition = i_entity.Pos + i_entity.EstimatedSize * i_direction;
                                m_sceneManager.SetLabelAlignment(i_entity.URL, XnaSM.Label3DAlignment.CenteredXY);
                            }
                            else
                            {
                                i_entity.LabelPosition = i_entity.Pos;
                                m_sceneManager.SetLabelAlignment(i_entity.URL, XnaSM.Label3DAlignment.LeftXBottomY);
                            }
                        }

                        // figure out the label text
                        if (String.IsNullOrEmpty(i_entity.LabelText))
                        {
                            // abbreviate the text if necessary
                            if (i_entity.Name.Length <= MaxLabelTextLength)
                                i_entity.LabelText = i_entity.Name;
                            else
                                i_entity.LabelText = AbbreviateTextComplex(i_entity.Name);
                        }

                        // determine the font
                        // labels of merged entities should have a smaller font
                        if (b_isInStack)
                        {
                            if (i_ringDistance == 1)
                            {
                                i_entity.LabelFontSize = SmallFontSize;
                                i_entity.LabelFont = m_fontSmall;
                            }
                            else
                            {
                                i_entity.LabelFontSize = TinyFontSize;
                                i_entity.LabelFont = m_fontTiny;
                            }

                        }
                        else
                        {
                            i_entity.LabelFontSize = NormalFontSize;
                            i_entity.LabelFont = m_fontNormal;
                        }


                        i_entity.LabelColor = System.Drawing.Color.FromArgb(255, 255, 255);

                        sumOfLabelDistances += (i_entity.LabelPosition - m_cameraPos).Length();
                    }
                }
                
                try
                {
                    DecimateBasedOn2dOcclusion(p_entities, p_highLightEntity);
                }
                catch { }

                UpdateSceneManager(p_entities, labelOldVisibilities);
            }
        }




        /// <summary>
        /// When decimating the entities for display we need to be able to 
        /// compare any of them to any other one.
        /// </summary>
        private void DecimateBasedOn2dOcclusion(Entity[] p_entities, Entity p_highLightEntity)
        {
            if (Main.Controller.g_renderingManager.IsUnderGoingToFullScreen == true || Main.Controller.g_renderingManager.IsUnderGoingToWindowedMode == true)
                return;

            Viewport vp = m_device.Viewport;


            // project all the labels to screen
            for (int id = 0; id < p_entities.Length; id++)
            {
                Entity i_entity = p_entities[id];

                if (i_entity.IsLabelVisible == false)
                    continue;

                Microsoft.Xna.Framework.Vector3 i_labelPosProjected = vp.Project(i_entity.LabelPosition, m_cameraProjectionMx, m_cameraViewMx, Matrix.Identity);

                i_entity.LabelScreenRect = new System.Drawing.Rectangle((int)i_labelPosProjected.X, (int)i_labelPosProjected.Y, i_entity.LabelText.Length * (int)(i_entity.LabelFontSize * 0.65), i_entity.LabelFontSize);
            }


            for (int id = 0; id < p_entities.Length; id++)
            {
                Entity i_entity = p_entities[id];
                if (i_entity.IsLabelVisible == false)
                    continue;

                // try to find anybody who might get the clutter effect on top of him
                for (int id1 = 0; id1 < p_entities.Length; id1++)
                {
                    Entity j_entity = p_entities[id1];

                    if (j_entity.IsLabelVisible == false)
                        continue;

                    // dont compare to yourself
                    if (i_entity == j_entity) continue;

                    if (i_entity.LabelScreenRect.IntersectsWith(j_entity.LabelScreenRect))
                    {
                        // choose the closest one as long as it is not the selected one
                        float i_dist = (m_cameraPos - i_entity.LabelPosition).LengthSquared();
                        float j_dist = (m_cameraPos - j_entity.LabelPosition).LengthSquared();

                        if ((j_dist < i_dist && p_highLightEntity != i_entity) || p_highLightEntity == j_entity)
                        {
                            i_entity.IsLabelVisible = false;
                            break;
                        }
                        else
                        {
                            j_entity.IsLabelVisible = false;
                        }
                    }
                }
            }



        }

        private void UpdateSceneManager(Entity[] p_entities, bool[] labelOldVisibilities)
        {
            XnaUtils.CameraData cameraData = SphereBrowser.g_sphereBrowserWidget.GetFilledCameraData();
            bool i_isRotatingInPlace = SphereBrowser.g_sphereBrowserWidget.BRotateInPlaceStarted;

            for (int id = 0; id < p_entities.Length; id++)
            {
                Entity i_entity = p_entities[id];

                // force removal if we are in long distance rotating
                // NOT VERY NICE. But - it needs to be done this way, because when I check the
                // label visibility, the label is not visible itself. The move logic decides
                // later on whether the label is visible or is not
                if (i_isRotatingInPlace == false && i_entity.IsLabelVisible && (i_entity is DirEntity == false))
                {
                    // is it within the visibility window of its parent ?
                    DirEntity i_parent = i_entity.Parent as DirEntity;
                    if (i_parent != null)
                    {
                        // calculate where the box is on screen
                        Vector3 i_entityPos;
                        GeometryUtil.SpaceToScreen(i_parent.Pos, cameraData, SphereBrowser.g_sphereBrowserWidget.Device, out i_entityPos);
                        Vector3 i_labelPos;
                        GeometryUtil.SpaceToScreen(i_entity.LabelPosition, cameraData, SphereBrowser.g_sphereBrowserWidget.Device, out i_labelPos);

                        // calculate the size of the rectangle
                        int i_boxSize = SphereBrowser.g_sphereBrowserWidget.CalcEntitySize(i_parent, cameraData);
                        float i_limit = 0.4f * i_boxSize;   // the label is above the box 

                        // is the label far outside of the rectangle ?
                        if (i_labelPos.X < (i_entityPos.X - i_limit)) i_entity.IsLabelVisible = false;
                        else if (i_entityPos.X + i_limit < i_labelPos.X) i_entity.IsLabelVisible = false;
                    }
                }

                // if the label is no longer visible
                if (labelOldVisibilities[id] && i_entity.IsLabelVisible == false)
                {
                    m_sceneManager.RemoveLabel(i_entity.URL);
                }
                else
                    // if the label is visible, but it was not previously visible
                    if (labelOldVisibilities[id] == false && i_entity.IsLabelVisible == true)
                    {
                        XnaSM.Label3DAlignment i_alignment = (i_entity is DirEntity) ? XnaSM.Label3DAlignment.CenteredXY : XnaSM.Label3DAlignment.LeftXBottomY;
                        m_sceneManager.AddLabel(i_entity.URL, i_entity.LabelText, i_entity.LabelPosition, i_entity.LabelFont, i_entity.LabelColor, i_alignment);
                    }
                    else
                        // if the label is visible and it was previously visible
                        if (labelOldVisibilities[id] == true && i_entity.IsLabelVisible == true)
                        {
                            m_sceneManager.SetLabelPositionAndFont(i_entity.URL, i_entity.LabelPosition, i_entity.LabelFont);
                        }
            }
        }

        
        /// <summary>
        /// make sure we release our label in our cache
        /// </summary>
        public void RemoveLabel(Entity p_entity)
        {
            if (p_entity.IsLabelVisible == true)
            {
                p_entity.IsLabelVisible = false;

                // and tell scene manager to remove it too
                m_sceneManager.RemoveLabel(p_entity.URL);
            }
        }


        #region private fields

        XnaSM.ISceneManager m_sceneManager;
        GraphicsDevice m_device;
        
        // make 3 different fonts, depending on importance and size and distance
        private BitmapFont m_fontNormal;
        private BitmapFont m_fontSmall;
        private BitmapFont m_fontTiny;

        // the camera position
        // all distance calculations will be made relative to camera position
        private Vector3 m_cameraPos;
        private Matrix m_cameraProjectionMx;
        private Matrix m_cameraViewMx;

        /// <summary>
        /// This is the dictionary that holds the abbreviation of each word
        /// </summary>
        private Dictionary<String, String> m_abbreviationDictionary;

        #endregion private fields

        #region private methods


        #region text abbreviations

        /// <summary>
        /// Abbreviation Members
        /// </summary>
        private const int NormalFontSize = 14;
        private const int SmallFontSize = 12;
        private const int TinyFontSize = 10;
        private const int MaxLabelTextLength = 28;
        private string[,] AbbrevDictArray =
        {
            {"and", "/"},			
            {"or", "|"},			
            {"abbreviation", "abbr"},	
            {"academy", "acad"},			
            {"active", "act"},			
            {"activity", "act"},			
            {"after", "aft"},			
            {"ambiguous", "ambig"},			
            {"association", "assn"},			
            {"avenue", "ave"},			
            {"between", "btw"},			
            {"captain", "capt"},			
            {"century", "cntry"},			
            {"city", "cty"},			
            {"colonel", "col"},			
            {"commander", "comdr"},			
            {"company", "co"},			
            {"corporation", "corp"},			
            {"degree", "deg"},			
            {"delete", "del"},			
            {"department", "dept"},			
            {"description", "desc"},			
            {"development", "dev"},			
            {"different", "diff"},			
            {"district", "dist"},			
            {"distance", "dist"},			
            {"division", "div"},			
            {"doctor", "dr"},			
            {"edition", "ed"},			
            {"elementary", "elem"},			
            {"foot", "ft"},			
            {"general", "gen"},			
            {"highway", "hwy"},			
            {"hippopotamus", "hippo"},			
            {"honorable", "hon"},			
            {"incorporated", "inc"},			
            {"information", "info"},			
            {"institution", "inst"},			
            {"institute", "inst"},			
            {"junior", "jr"},			
            {"latitude", "lat"},			
            {"longitude", "long"},			
            {"lieutenant", "lc"},			
            {"limited", "ltd"},			
            {"magazine", "mag"},			
            {"mathematics", "math"},			
            {"mister", "mr"},			
            {"missus", "mrs"},			
            {"molecular", "molec"},			
            {"monsignor", "msgr"},			
            {"mountain", "mnt"},			
            {"negative", "neg"},			
            {"number", "num"},			
            {"package", "pkg"},			
            {"page", "pg"},			
            {"point", "pnt"},			
            {"popular", "pop"},			
            {"population", "pop"},			
            {"publisher", "pub"},			
            {"published", "pub"},			
            {"reverend", "rev"},			
            {"revised", "rev"},			
            {"separate", "sep"},			
            {"sergeant", "sgt"},			
            {"senior", "sr"},			
            {"saint", "st"},			
            {"school", "schl"},			
            {"street", "st"},			
            {"quality", "qlty"},			
            {"university", "univ"},			
            {"volume", "vol"},			
            {"weight", "wt"}			
        };


        /// <summary>              
        /// Whenever a new text is entered, take the current one and abbreviate it
        /// </summary>
        private string AbbreviateTextWithDictionary(string p_text)
        {
            string abbreviatedText = p_text; 
            string[] abbreviatedWords = p_text.Split(new char[] { ' ', '.', ',', ';', ':', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < abbreviatedWords.Length; i++)
            {
                string abbreviatedWord;
                bool foundMatch = this.m_abbreviationDictionary.TryGetValue(abbreviatedWords[i].ToLower(), out abbreviatedWord);
                
                if (foundMatch)
                {
                    // if upper case, uppercase the abbr too
                    if (Char.IsLetter(abbreviatedWords[i][0]))
                        if (Char.IsUpper(abbreviatedWords[i][0]))
                            abbreviatedWord = Char.ToUpper(abbreviatedWord[0]) + abbreviatedWord.Substring(1);
                    abbreviatedText = ReplaceWord(abbreviatedText, abbreviatedWords[i], abbreviatedWord);
                }
            }

            return abbreviatedText;
        }


        /// <summary>
        /// This shortens each word that is longer than 5 characters 
        /// to its first 3 characters followed by a period
        /// </summary>
        private string AbbreviateTextWithoutDictionary(string p_text)
        {
            string abbreviatedText = p_text;
            string[] abbreviatedWords = p_text.Split(new char[] { ' ', '.', ',', ';', ':', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < abbreviatedWords.Length; i++)
            {
                string abbreviatedWord;
                
                if (abbreviatedWords[i].Length <= 5)
                    continue;

                abbreviatedWord = abbreviatedWords[i].Substring(0, 3) + ".";
                abbreviatedText = ReplaceWord(abbreviatedText, abbreviatedWords[i], abbreviatedWord);
            }
            return abbreviatedText;
        }

        /// <summary>
        /// Replaces p_word where it stands as a word of its own, between the separators the
        /// abbreviations split at, and not inside a longer word.
        /// </summary>
        private static string ReplaceWord(string p_text, string p_word, string p_replacement)
        {
            return System.Text.RegularExpressions.Regex.Replace(p_text, @"(?<![^ .,;:\-_])" + System.Text.RegularExpressions.Regex.Escape(p_word) + @"(?![^ .,;:\-_])",
                delegate(System.Text.RegularExpressions.Match p_match) { return p_replacement; });
        }

        private string EliminateUnnecessarySpaces(string p_text)
        {
            string abbreviatedText = p_text;

            int j = 0;
            while (true)
            {
                int index = abbreviatedText.IndexOf(' ', j);
                if (index == -1)
                    return abbreviatedText;

                bool bDelete = false;
                if (index == 0)
                    bDelete = true;
                else
                    bDelete = !char.IsLetterOrDigit(abbreviatedText[index - 1]);

                if (bDelete == false)
                {
                    if (index == abbreviatedText.Length - 1)
                        bDelete = true;
                    else
                        bDelete = !char.IsLetterOrDigit(abbreviatedText[index + 1]);
                }

                if (bDelete == true)
                {
                    abbreviatedText = abbreviatedText.Remove(index, 1);
                    j = index;
                }
                else
                    j = index + 1;
            }
        }

        /// <summary>
        /// First cut out all the words in the big abbreviation dictionary 
        /// that we need. Then if that didn't give us what we need, start
        /// adding periods to the words themselves. Then if that didn't
        /// get us where we need to be, truncate.
        /// </summary>
        private string AbbreviateTextComplex(string p_text)
        {
            string abbreviatedText = "";
                       
            try
            {
                abbreviatedText = AbbreviateTextWithDictionary(p_text);
                if (abbreviatedText.Length <= MaxLabelTextLength)
                    return abbreviatedText;

                abbreviatedText = EliminateUnnecessarySpaces(abbreviatedText);
                if (abbreviatedText.Length <= MaxLabelTextLength)
                    return abbreviatedText;



                abbreviatedText = AbbreviateTextWithoutDictionary(abbreviatedText);
                if (abbreviatedText.Length <= MaxLabelTextLength)
                    return abbreviatedText;

                abbreviatedText = EliminateUnnecessarySpaces(abbreviatedText);
                if (abbreviatedText.Length <= MaxLabelTextLength)
                    return abbreviatedText;


                string extension = System.IO.Path.GetExtension(p_text); // the abbreviations may hold characters no path may
                abbreviatedText = abbreviatedText.Substring(0, MaxLabelTextLength - extension.Length - 1) + ".." + extension;
                abbreviatedText = EliminateUnnecessarySpaces(abbreviatedText);
            }
            catch (Exception)
            {
                Trace.WriteLine("Exception occurred in AbbreviateTextComplex:" + abbreviatedText);
                Trace.Flush();
            }
            return abbreviatedText;
        }
        #endregion text abbreviations

        #endregion private methods
    }
}
