/*
 * Runs an action on the UI thread of the first open form, or reports that no usable form exists.
 */
using System;
using System.Windows.Forms;

namespace T_prog.USL
{
    public static class UIMessageDispatcher
    {
        /// <summary>
        /// 有打开的窗体时在其界面线程上运行 action 并返回 true, 否则返回 false
        /// </summary>
        public static bool TryInvoke(Action action)
        {
            Form form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            if (form == null || form.IsDisposed || !form.IsHandleCreated)
                return false;

            // Invoke blocks until the action has run, so its effects are visible once TryInvoke
            // returns.
            if (form.InvokeRequired)
                form.Invoke(action);
            else
                action();
            return true;
        }
    }
}
