/*
 * Checks the intake profile window: adding a section through the designer must reach the part's
 * spec, and dragging a section's width edge outward in the top view must widen that section.
 */
using GaldeRo.Core;
using GaldeRo.KSP;
using GaldeRo.UI;
using UnityEngine;
using Xunit;

namespace GaldeRo.Tests
{
    [Collection("Game")]
    public class ProfileWindowTests
    {
        [Fact]
        public void AddedSectionReachesPart()
        {
            var intake = Ui.Editor<ModuleGaldeRoIntake>();
            intake.Events["OpenDesigner"].Invoke();
            EngineLoop.Frame();
            int n = intake.Spec.Shape.Sections.Count;
            Ui.Click("Open profile window", "+ Section");
            EngineLoop.Frame();
            EngineLoop.Frame();
            Assert.Equal(n + 1, intake.Spec.Shape.Sections.Count);
        }

        // Top view of two 1 m sections 1 m apart in 600×300 px: 240 px per metre, the first one's
        // width edge at (180, 30) above the centre line at y = 150.
        [Fact]
        public void TopViewEdgePulledOutwardWidens()
        {
            var p = new IntakeProfile();
            p.Sections.Add(new IntakeSection(0.0, 1.0, 1.0));
            p.Sections.Add(new IntakeSection(1.0, 1.0, 1.0));
            var view = new IntakeProfileView { TopView = true };
            // Left button without shift is set on Event.current, and each Draw call then handles
            // the event type set in the loop.
            Event.current.button = 0;
            Event.current.shift = false;
            // The press lands on the edge at y 30, and the drag moves 10 px further from the
            // centre line at 150; at 240 px per metre, that is about 0.042 m outward.
            foreach (var (type, y) in new[] { (EventType.MouseDown, 30f), (EventType.MouseDrag, 20f) })
            {
                Event.current.type = type;
                Event.current.mousePosition = new Vector2(180f, y);
                view.Draw(new Rect(0f, 0f, 600f, 300f), p);
            }
            Assert.True(p.Sections[0].Width > 1.0);
        }
    }
}
