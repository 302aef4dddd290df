// Stand-in for the engine's coroutine types (the engine is not available here): Coroutine and the
// yield instructions; EngineLoop steps them once per frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public sealed class WaitForSecondsRealtime : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSecondsRealtime(float time) { seconds = time; }
	}

	public sealed class WaitForFixedUpdate : YieldInstruction { }

	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour owner;
		readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		object waitingFor;
		float resumeAt;
		int yieldFrame;
		internal bool done;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			stack.Push(routine);
		}

		internal bool Runs(IEnumerator routine) => stack.Contains(routine);
		internal bool WaitsForFinished => waitingFor is Coroutine c && c.done;

		internal void Stop()
		{
			done = true;
			stack.Clear();
			EngineLoop.coroutines.Remove(this);
		}

		// Whether the current yield has been satisfied (fixed: the physics step of this frame).
		internal bool Ready(bool fixedStep)
		{
			if (waitingFor is WaitForFixedUpdate) return fixedStep;
			if (waitingFor is Coroutine c) return c.done;
			// Other waits resume in the coroutine pass of a later frame than the one they were yielded in.
			if (fixedStep || Time.frameCount <= yieldFrame) return false;
			switch (waitingFor)
			{
				case WaitForSeconds _: return Time.time >= resumeAt;
				case WaitForSecondsRealtime _: return Time.realtimeSinceStartup >= resumeAt;
				default: return true;
			}
		}

		// Runs the routine up to its next yield; a yielded IEnumerator runs nested in place.
		internal void Advance()
		{
			while (stack.Count > 0 && !done)
			{
				IEnumerator e = stack.Peek();
				bool more;
				try { more = e.MoveNext(); }
				catch (Exception ex)
				{
					EngineLoop.LogException(ex);
					Stop();
					return;
				}
				if (done) return; // stopped from inside
				if (!more) { stack.Pop(); continue; }
				object y = e.Current;
				if (y is IEnumerator nested) { stack.Push(nested); continue; }
				waitingFor = y;
				yieldFrame = Time.frameCount;
				if (y is WaitForSeconds w) resumeAt = Time.time + w.seconds;
				else if (y is WaitForSecondsRealtime r) resumeAt = Time.realtimeSinceStartup + r.seconds;
				return;
			}
			if (!done) Stop();
		}
	}
}
