/*
 * Checks the section outline editor: a preset outline must reach the intake part, and To
 * parametric must leave a window showing the area. IntakeSectionView must keep its drag scale
 * fixed during a drag and refit after a press off the handles. Mouse feeds one left-button event
 * through Event.current and draws the view in a 360 px square.
 */
using GaldeRo.Core;
using GaldeRo.KSP;
using GaldeRo.UI;
using UnityEngine;
using Xunit;

namespace GaldeRo.Tests
{
    [Collection("Game")]
    public class SectionWindowTests
    {
        [Fact]
        public void PresetReachesPart()
        {
            var intake = Ui.Editor<ModuleGaldeRoIntake>();
            intake.Events["OpenDesigner"].Invoke();
            Ui.Click("Edit outline of section", "Diamond");
            // Two frames pass before the part's first section is checked for a polygon.
            EngineLoop.Frame();
            EngineLoop.Frame();
            Assert.True(intake.Spec.Shape.Sections[0].HasPolygon);
        }

        [Fact]
        public void ToParametricFinishesTheWindow()
        {
            Ui.Editor<ModuleGaldeRoIntake>().Events["OpenDesigner"].Invoke();
            Ui.Click("Edit outline of section", "Diamond");
            Ui.Click("To parametric");
            Assert.Contains(ScreenTrace.Lines, l => l.StartsWith("  Area "));
        }

        // A 1 m circle in the 360 px view: the box half-side is 0.575 m, so the width handle sits at (326, 180).
        [Fact]
        public void WidthDragKeepsItsScaleAsTheSectionGrows()
        {
            var s = new IntakeSection(0.0, 1.0, 1.0);
            var view = new IntakeSectionView();
            Mouse(view, s, EventType.MouseDown, 326f, 180f);
            Mouse(view, s, EventType.MouseDrag, 340f, 180f);
            double width = s.Width;
            Mouse(view, s, EventType.MouseDrag, 340f, 180f);
            // Repeating the drag at the same pixel must leave the width unchanged, so the view did
            // not rescale as the section grew.
            Assert.Equal(width, s.Width, 6);
        }

        [Fact]
        public void PressOffTheHandlesLetsTheViewRefit()
        {
            var s = new IntakeSection(0.0, 1.0, 1.0);
            var view = new IntakeSectionView();
            Mouse(view, s, EventType.MouseDown, 60f, 60f);
            Mouse(view, s, EventType.MouseUp, 60f, 60f);
            s.Width = s.Height = 2.0;
            view.MarkDirty();
            // A repaint after MarkDirty lets the view refit to the 2 m section, so the same handle
            // drag gives a different width, 2.19 m.
            Mouse(view, s, EventType.Repaint, -1f, -1f);
            Mouse(view, s, EventType.MouseDown, 326f, 180f);
            Mouse(view, s, EventType.MouseDrag, 340f, 180f);
            Assert.Equal(2.19, s.Width, 2);
        }

        static void Mouse(IntakeSectionView view, IntakeSection s, EventType type, float x, float y)
        {
            Event.current.type = type;
            Event.current.button = 0;
            Event.current.shift = false;
            Event.current.mousePosition = new Vector2(x, y);
            view.Draw(new Rect(0f, 0f, 360f, 360f), s);
        }
    }
}
