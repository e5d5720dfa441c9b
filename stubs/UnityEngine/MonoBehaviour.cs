// Stand-in for the game engine's MonoBehaviour and coroutines (run by EngineLoop).
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            EngineLoop.coroutines.Add(c);
            c.Step();
            return c;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        internal bool done;
        float resumeAt;
        Coroutine inner;
        int lastFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

        // yield null waits a frame, WaitForSeconds until Time.time passes, a Coroutine or IEnumerator until it ends.
        internal void Step()
        {
            if (done || lastFrame == Time.frameCount) return;
            // Only destruction of the owner stops the routine; Unity also stops it when the
            // owner's GameObject is deactivated, a state this stub does not have.
            if (!owner) { done = true; return; }
            if ((inner != null && !inner.done) || Time.time < resumeAt - 1e-5f) return;
            lastFrame = Time.frameCount;
            inner = null;
            try
            {
                if (!routine.MoveNext()) { done = true; return; }
            }
            catch (System.Exception e) { done = true; Debug.LogError(e); return; }
            object y = routine.Current;
            if (y is WaitForSeconds w) resumeAt = Time.time + w.seconds;
            else if (y is Coroutine c) inner = c;
            else if (y is IEnumerator e) inner = owner.StartCoroutine(e);
        }
    }
}
