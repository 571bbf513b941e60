/*
 * Extension methods that run a delegate on a control's UI thread, with zero, one or two arguments.
 * From another thread they use Invoke, which waits until the delegate finishes; on the UI thread
 * they call it directly.
 */
using System;
using System.Windows.Forms;

public static class CrossThreadExtensions {
    public static void PerformSafely(this Control target, Action action) {
        if(target.InvokeRequired) target.Invoke(action);
        else action();
    }
    public static void PerformSafely<T1>(this Control target, Action<T1> action, T1 parameter) {
        if(target.InvokeRequired) target.Invoke(action , parameter);
        else action(parameter);
    }
    public static void PerformSafely<T1, T2>(this Control target, Action<T1, T2> action, T1 p1, T2 p2) {
        if(target.InvokeRequired) target.Invoke(action , p1,p2);
        else action(p1,p2);
    }
}
