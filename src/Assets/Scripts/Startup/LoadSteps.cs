using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs a chain of coroutines a frame at a time, returning to the caller once
/// eight milliseconds are up.
///
/// Running a frame's budget and yielding keeps the progress bar moving and lets
/// any menu already up be drawn and answer input while loading continues.
/// </summary>
public static class LoadSteps
{
    public static readonly object NextFrame = new object();

    const double BudgetMs = 8.0;

    public static IEnumerator Run(IEnumerator p_steps)
    {
        // The stack runs a yielded IEnumerator to its end before its parent resumes, depth-first.
        var stack = new Stack<IEnumerator>();
        stack.Push(p_steps);

        var frame = new System.Diagnostics.Stopwatch();
        frame.Start();
        while (stack.Count > 0)
        {
            var current = stack.Peek();
            var step = new System.Diagnostics.Stopwatch();
            step.Start();
            bool more = current.MoveNext();
            if (step.Elapsed.TotalMilliseconds > 50)
                Debug.Log(string.Format("[LoadDiag] {0:F0} ms in one step of {1}", step.Elapsed.TotalMilliseconds, current.GetType().Name));
            if (!more)
            {
                stack.Pop();
                continue;
            }

            if (current.Current is IEnumerator nested)
            {
                stack.Push(nested);
                continue;
            }
            if (current.Current is System.Threading.Tasks.Task task)
            {
                while (!task.IsCompleted) yield return null;
                task.GetAwaiter().GetResult(); // Already completed; surfaces any exception.
                // Time spent waiting on the task does not count against the next frame's budget.
                frame.Restart();
                continue;
            }
            // Compared by reference; only this exact object asks for a frame break.
            if (current.Current == NextFrame)
            {
                yield return null;
                frame.Restart();
                continue;
            }
            // A yielded AsyncOperation (a scene load) is handed up and its own
            // time discounted: the wait is somebody else's work.
            if (current.Current is AsyncOperation operation)
            {
                yield return operation;
                frame.Restart();
                continue;
            }

            // Checked only between steps, so a single step longer than 8 ms still runs whole
            // before the frame yields.
            if (frame.Elapsed.TotalMilliseconds >= BudgetMs)
            {
                yield return null;
                frame.Restart();
            }
        }
    }

    /// <summary>
    /// Runs the same chain to its end without yielding, within a single call.
    /// </summary>
    public static void Drain(IEnumerator p_steps)
    {
        var stack = new Stack<IEnumerator>();
        stack.Push(p_steps);
        // NextFrame, AsyncOperation and any other yielded value are stepped past here; only tasks
        // are waited on.
        while (stack.Count > 0)
        {
            var current = stack.Peek();
            if (!current.MoveNext())
            {
                stack.Pop();
                continue;
            }
            if (current.Current is IEnumerator nested)
            {
                stack.Push(nested);
                continue;
            }
            // Blocks the calling thread until the task finishes.
            if (current.Current is System.Threading.Tasks.Task task)
                task.GetAwaiter().GetResult(); // Waits for the task; surfaces any exception.
        }
    }
}
