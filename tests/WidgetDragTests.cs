/*
 * Runs drag, menu, slider and preview tests with the real X pointer, driven by xdotool, in a
 * window moved and resized once per test class to lie inside the display. Drag moves the pointer
 * in several steps between button press and release. It also finds a point where an entity itself
 * is picked, and waits for entity matrices to stop changing. It clicks context menu rows at
 * positions computed from the list's font line height. The tests use these helpers to drop files
 * onto the clipboard sphere and onto folders, move the distance sliders, and check which preview
 * panel a hovered or selected picture opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Main;
using PhysicsManagement;
using SphereBrowser;
using XnaUtils;
using Xunit;
using Point = System.Drawing.Point;
using ListBox = XnaUtils.ListBox;

namespace Tests
{
    // The program of SphereBrowserProgram with its window inside the display (1024x768 in the
    // tests' Xvfb), so that the display's pointer reaches every sphere.
    public class FittedSphereBrowserProgram : SphereBrowserProgram
    {
        public FittedSphereBrowserProgram()
        {
            // The fitting runs once, when the fixture is built, before any test of the class.
            Program.Run(Drag.Fit);
        }
    }

    // Helpers that run in the program's domain: the display's pointer driven by xdotool, as the
    // user drags (Mono's drag and drop follows the pointer and buttons of the X server).
    static class Drag
    {
        public static void Fit()
        {
            // 1000x760 client pixels fit the 1024x768 display, so every point of the window can be
            // reached by the pointer.
            SB.Ui(delegate { Controller.g_mainForm.Location = new Point(0, 0); Controller.g_mainForm.ClientSize = new System.Drawing.Size(1000, 760); });
            // the resize nudges the zoom, which can start a fly from My Computer
            Thread.Sleep(1000);
            // The wait follows a fixed pause because the fly, if any, may not have started yet
            // when the resize returns.
            SB.Wait(() => !SB.Ui(() => Animations.IsActive()), 30, "fitted");
            SB.Home();
        }

        // The pointer moved to this point of the window.
        public static void To(Point p_point)
        {
            // With --window, the coordinates are relative to the main form's window, whose handle
            // is read on the UI thread. The pause gives Mono time to see the motion.
            Display.Xdotool("mousemove --window " + SB.Ui(() => Controller.g_mainForm.Handle.ToInt64()) + " " + p_point.X + " " + p_point.Y);
            Thread.Sleep(300);
        }

        // Button 1 (left) or 3 (right) pressed on p_from, moved in steps to p_to and released there.
        public static void Do(int p_button, Point p_from, Point p_to)
        {
            // From (100,100) to (300,200), the pointer passes (110,110), (200,150) and (295,200)
            // before reaching (300,200), where the button is released.
            To(p_from);
            Display.Xdotool("mousedown " + p_button);
            Thread.Sleep(300);
            To(new Point(p_from.X + 10, p_from.Y + 10));
            To(new Point((p_from.X + p_to.X) / 2, (p_from.Y + p_to.Y) / 2));
            To(new Point(p_to.X - 5, p_to.Y));
            To(p_to);
            Display.Xdotool("mouseup " + p_button);
            Thread.Sleep(500);
        }

        // A point of the window where the entity itself is picked, not a child drawn over it.
        public static Point Bare(Entity p_entity)
        {
            // Squares of radius 0, 3, … 57 around the entity's screen position are searched on a
            // 3-pixel grid. The first point whose pick is the entity is returned, or the centre
            // when none is.
            return SB.Ui(delegate
            {
                Point c = SB.ScreenPos(p_entity);
                for (int r = 0; r < 60; r += 3)
                    for (int dx = -r; dx <= r; dx += 3)
                        for (int dy = -r; dy <= r; dy += 3)
                            if (SB.Widget.GetPickedEntity(c.X + dx, c.Y + dy) == p_entity)
                                return new Point(c.X + dx, c.Y + dy);
                return c;
            });
        }

        // The entities' places once they have stopped changing (after a fly or a layout).
        public static Microsoft.Xna.Framework.Matrix[] Settled(Entity[] p_entities)
        {
            // The matrices are polled every 500 ms until two polls in a row are exactly equal. An
            // entity that never stops moving keeps this loop running.
            Microsoft.Xna.Framework.Matrix[] now = p_entities.Select(e => e.Tr).ToArray(), before;
            do
            {
                before = now;
                Thread.Sleep(500);
                now = p_entities.Select(e => e.Tr).ToArray();
            } while (!now.SequenceEqual(before));
            return now;
        }

        // The item of the host's open context menu clicked (its row: below the list's border of 6,
        // one line each).
        public static void Choose(string p_item)
        {
            // The row is computed on the UI thread. Single throws if no item, or more than one,
            // has this text.
            Point row = SB.Ui(delegate
            {
                object menu = Controller.g_controller.TheContextMenu;
                Dialog dialog = (Dialog)SB.Field(menu, "m_menuDlg");
                ListBox list = (ListBox)SB.Field(menu, "m_listbox");
                int index = Enumerable.Range(0, list.NumberItems).Single(i => list.GetItem(i).ItemText == p_item);
                int line = dialog.GetFont(dialog.GetDefaultElement(ControlType.ListBox, 0).FontIndex).Font.LineHeight;
                Point at = list.GetLocation();
                // x is the list's middle. y is 6 px below the list's top plus the row: with a line
                // height of 16, index 1 lies 6 + 16 + 8 = 30 px down.
                return new Point(dialog.Location.X + at.X + list.Width / 2, dialog.Location.Y + at.Y + 6 + index * line + line / 2);
            });
            To(row); // the menu takes a click only while the pointer is on it
            // The pointer is already on the row, so the button down and up are sent at that same
            // point.
            SB.Send(SB.WM_LBUTTONDOWN, 1, row.X, row.Y);
            SB.Send(SB.WM_LBUTTONUP, 0, row.X, row.Y);
        }

        public static string[] MenuItems()
        {
            return SB.Ui(delegate
            {
                ListBox list = (ListBox)SB.Field(Controller.g_controller.TheContextMenu, "m_listbox");
                // A hidden menu gives an empty array, which the tests assert on when a drop must
                // show no menu.
                return Controller.g_controller.TheContextMenu.IsVisible ? Enumerable.Range(0, list.NumberItems).Select(i => list.GetItem(i).ItemText).ToArray() : new string[0];
            });
        }
    }

    [Collection("X input")]
    public class WidgetDragTests : IClassFixture<FittedSphereBrowserProgram>
    {
        FittedSphereBrowserProgram m_program;

        public WidgetDragTests(FittedSphereBrowserProgram p_program)
        {
            m_program = p_program;
        }

        [Fact]
        public void ARightDragOntoTheClipboardSphereAsksCutOrCopyACtrlDragCopies()
        {
            m_program.Program.Run(delegate
            {
                string[] made = SB.Make("r1.txt", "r2.txt");
                Entity one = SB.Entity(made[0]), two = SB.Entity(made[1]);
                int effect;

                SB.Select(one);
                // Button 3 drags the selected file onto a bare point of the clipboard sphere, so
                // the drop opens the menu rather than acting at once.
                Drag.Do(3, SB.PointOn(one), Drag.Bare(SB.Widget.ClipboardEntity));
                SB.Wait(() => Drag.MenuItems().Length > 0, 5, "drop menu");
                Assert.Equal(new[] { "Cut", "Copy", "Cancel" }, Drag.MenuItems());
                Drag.Choose("Cut");
                // After Cut, the clipboard holds the file with effect 2. The clipboard sphere then
                // shows it as a visible child.
                Assert.Equal(new[] { made[0] }, SB.ClipboardFiles(out effect));
                Assert.Equal(2, effect);
                SB.Wait(() => SB.Widget.ClipboardEntity.ChildrenCopyTS.Any(c => c.CleanURL == made[0] && c.IsVisible()), 10, "clipboard sphere");

                // With Ctrl held, a left drag copies at once: no menu opens, the effect is 5, and
                // the dragged file is not left selected.
                SB.Holding("ctrl", () => Drag.Do(1, SB.PointOn(two), Drag.Bare(SB.Widget.ClipboardEntity)));
                Assert.Empty(Drag.MenuItems());
                Assert.Equal(new[] { made[1] }, SB.ClipboardFiles(out effect));
                Assert.Equal(5, effect);
                Assert.False(two.IsSelected);
                SB.Clean();
            });
        }

        [Fact]
        public void AClipboardChildDraggedOntoAFolderIsPastedThere()
        {
            m_program.Program.Run(delegate
            {
                string[] made = SB.Make("o1.txt", "odst/");
                SB.Select(SB.Entity(made[0]));
                // Ctrl+C puts the file on the clipboard. Its child in the clipboard sphere is then
                // the only one, which Single requires.
                SB.Key(Keys.Control | Keys.C);
                SB.Wait(() => SB.Widget.ClipboardEntity.ChildrenCopyTS.Any(c => c.CleanURL == made[0] && c.IsVisible()), 10, "clipboard sphere");
                Entity child = SB.Widget.ClipboardEntity.ChildrenCopyTS.Single();

                // The clipboard child dropped with Ctrl on the folder is copied into it. The
                // original stays, as the next two lines check.
                SB.Holding("ctrl", () => Drag.Do(1, SB.PointOn(child), SB.PointOn(SB.Entity(made[1]))));
                SB.Wait(() => File.Exists(Path.Combine(made[1], "o1.txt")), 10, "pasted");
                Assert.True(File.Exists(made[0]));
                SB.Clean();
            });
        }

        [Fact]
        public void TheDistanceSlidersShownByTheirCommandSetTheLayoutsOffsetsAndLayOutAgain()
        {
            m_program.Program.Run(delegate
            {
                // The folder is opened so that its two children have matrices the layout can
                // change.
                string folder = SB.Make("sl/", "sl/a.txt", "sl/b/")[0];
                SB.Open(folder);
                Entity[] children = SB.Entity(folder).ChildrenCopyTS;
                object editor = SB.Field(SB.Widget, "m_urlEditor");
                Dialog dialog = (Dialog)SB.Field(editor, "m_pathDialog");
                // The command with 1 shows the sliders and with 0 hides them.
                Action<int> command = on => SB.Ui(() => CommandManager.Execute((CommandManager.UserCommand)(uint)PrefsDlg.ControlIds.DIST_SLIDER, on, ""));
                command(1);
                // Each slider's private field name is paired with the static TransformationLink
                // offset it sets, so every move can be checked against the value it writes.
                var sliders = new Dictionary<string, Func<int>>
                {
                    { "m_orbitOffsetFolderSlider", () => TransformationLink.OrbitDirOffset }, { "m_orbitOffsetFileSlider", () => TransformationLink.OrbitFileOffset },
                    { "m_magnificationPower", () => TransformationLink.PreviewPlacementOffset }, { "m_sizeSlider", () => TransformationLink.PreviewPlacementSize },
                };
                foreach (var slider in sliders)
                {
                    Slider control = (Slider)SB.Field(editor, slider.Key);
                    Assert.True(control.IsVisible);
                    // The slider's middle is converted from its dialog's coordinates to the
                    // window's by adding the dialog's location.
                    Point at = SB.Ui(() => new Point(dialog.Location.X + control.GetLocation().X + control.Width / 2, dialog.Location.Y + control.GetLocation().Y + control.Height / 2));
                    // The layout is captured once settled, so any later change can only come from
                    // the slider.
                    Microsoft.Xna.Framework.Matrix[] before = Drag.Settled(children);
                    // its button dragged 40 px right of the middle (50 of 0..100 over 200 px), and back
                    SB.Send(SB.WM_LBUTTONDOWN, 1, at.X, at.Y);
                    SB.Send(SB.WM_MOUSEMOVE, 1, at.X + 40, at.Y);
                    SB.Send(SB.WM_LBUTTONUP, 0, at.X + 40, at.Y);
                    // As the comment above gives: 50 + 40 × 100 / 200 = 70.
                    Assert.Equal(70, slider.Value());
                    // The layout is done again only if at least one child's matrix differs from
                    // before.
                    SB.Wait(() => children.Where((c, i) => c.Tr != before[i]).Any(), 10, slider.Key + " lays out");
                    SB.Send(SB.WM_LBUTTONDOWN, 1, at.X + 40, at.Y);
                    SB.Send(SB.WM_MOUSEMOVE, 1, at.X, at.Y);
                    SB.Send(SB.WM_LBUTTONUP, 0, at.X, at.Y);
                    // Dragging back by 40 px returns the offset to 50, which leaves the next
                    // slider and later tests with the starting layout.
                    Assert.Equal(50, slider.Value());
                }
                // Turning the command off hides the sliders again, checked on the size slider.
                command(0);
                Assert.False(((Slider)SB.Field(editor, "m_sizeSlider")).IsVisible);
                SB.Clean();
            });
        }

        [Fact]
        public void AHoveredPictureOpensTheLargePreviewASelectedOneTheSmallOneASelectedFolderItsInformation()
        {
            m_program.Program.Run(delegate
            {
                if (SB.Active != SB.Base)
                    SB.Open(SB.Base);
                // One tall picture of 120x160 and one wide picture of 200x100 are written, with
                // random names so that their thumbnails belong to this run only.
                string name = "pv" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".png", picture = Path.Combine(SB.Base, name);
                using (var bitmap = new System.Drawing.Bitmap(120, 160))
                    bitmap.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
                string wide = Path.Combine(SB.Base, "w" + name);
                using (var bitmap = new System.Drawing.Bitmap(200, 100))
                    bitmap.Save(wide, System.Drawing.Imaging.ImageFormat.Png);
                string folder = SB.Make(name, "pf/", "pf/a.txt", "pf/bb.txt", "w" + name)[1];
                FileEntity file = (FileEntity)SB.Entity(picture), wideFile = (FileEntity)SB.Entity(wide);
                PreviewManager previews = SB.Widget.MyEntityManager.PreviewManager;
                // Both waits need the 512 thumbnail on disk and the entity's description loaded
                // before the panels are measured.
                SB.Wait(() => File.Exists(previews.GenerateThumbPath(picture, 512, false)) && file.UrlReady, 20, "thumbnail");
                SB.Wait(() => File.Exists(previews.GenerateThumbPath(wide, 512, false)) && wideFile.UrlReady, 20, "wide thumbnail");
                object manager = SB.Field(SB.Widget, "m_previewDialogsManager");
                object large = SB.Field(manager, "m_previewLargeDialog"), small = SB.Field(manager, "m_previewDialog");
                Func<object, string, bool> shown = (dialog, control) => SB.Ui(() => ((XnaUtils.Control)SB.Field(dialog, control)).IsVisible);
                // the thumbnail's height in a panel, and what it is for a picture of this shape (at most the panel's)
                Func<object, int> height = dialog => SB.Ui(() => (int)SB.Field(dialog, "m_iconCurrentHeight"));
                // For a 200x100 picture in a panel whose icon is 100 wide, 100 × 100 / 200 = 50
                // px, unless the icon height is lower. The sizes are read from the dialog type's
                // private static fields.
                Func<object, int, int, int> fitted = (dialog, w, h) =>
                {
                    Func<string, int> size = f => (int)dialog.GetType().GetField(f, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                    return Math.Min(h * size("m_iconWidth") / w, size("m_iconHeight"));
                };

                // a selected folder: its direct files and their size
                SB.Click(SB.Entity(folder));
                // The pointer is moved to (5,700), a point away from the folder.
                SB.Send(SB.WM_MOUSEMOVE, 0, 5, 700);
                Assert.True(shown(small, "m_stTitle3"), "folder information");
                // The folder made here holds two files directly, a.txt and bb.txt.
                Assert.Equal("Contains 2 file(s)", SB.Ui(() => ((StaticText)SB.Field(small, "m_stText3")).GetTextCopy()));
                Assert.Equal("Total direct size: 17 Byte(s)", SB.Ui(() => ((StaticText)SB.Field(small, "m_stText4")).GetTextCopy()));

                // selected: the small panel, its thumbnail, description and tags; after a wide picture a tall one keeps its shape
                Point pw = SB.PointOn(wideFile);
                SB.Click(wideFile);
                SB.Send(SB.WM_MOUSEMOVE, 0, pw.X, pw.Y);
                // The wide picture is shown first, so the tall one after it must be measured again
                // and not keep the wide one's height.
                Assert.Equal(fitted(small, 200, 100), height(small));
                Point p = SB.PointOn(file);
                SB.Click(file);
                SB.Send(SB.WM_MOUSEMOVE, 0, p.X, p.Y);
                Assert.True(shown(small, "m_myIcon"));
                Assert.Equal(fitted(small, 120, 160), height(small));
                Assert.True(shown(small, "m_stTitle1") && shown(small, "m_tagsEditbox"));
                SB.Key(Keys.Escape);

                // hovered and not selected, it is smaller than the large panel: the large one grows in, with its thumbnail
                SB.ContextMenu(p).Choose("Deselect All");
                SB.Send(SB.WM_MOUSEMOVE, 0, pw.X, pw.Y);
                // Hovering the wide picture first means the tall one is a change of entity for the
                // large panel.
                SB.Wait(() => SB.Field(large, "m_lastEntity") == wideFile, 10, "large preview of the wide one");
                SB.Send(SB.WM_MOUSEMOVE, 0, p.X, p.Y);
                // The manager's m_currentSize must reach 384, so the test waits for the large
                // panel to finish growing in.
                SB.Wait(() => SB.Ui(() => ((PreviewLarge)large).IsVisible()) && shown(large, "m_myIcon") && (int)SB.Field(manager, "m_currentSize") == 384, 10, "large preview");
                Assert.Equal(fitted(large, 120, 160), height(large));

                // Ctrl+H: the high resolution thumbnails
                Assert.Equal(128, previews.ResolutionForAngle(12));
                SB.Holding("ctrl", () => SB.Send(SB.WM_KEYDOWN, 72, 0, 0));
                Assert.Equal(256, previews.ResolutionForAngle(12));
                SB.Holding("ctrl", () => SB.Send(SB.WM_KEYDOWN, 72, 0, 0));
                SB.Clean();
                // The path for resolution 0 ends in "_0.png". Replacing that with "_*" matches the
                // thumbnails of every resolution made for the picture.
                foreach (string made in new[] { picture, wide })
                    foreach (string thumb in Directory.GetFiles(Path.GetDirectoryName(previews.GenerateThumbPath(made, 0, false)), Path.GetFileName(previews.GenerateThumbPath(made, 0, false)).Replace("_0.png", "_*")))
                        File.Delete(thumb);
            });
        }
    }
}
