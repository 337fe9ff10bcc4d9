using System.Windows.Forms;

namespace DigitalPersonaServiceDirect
{
    /// <summary>
    /// Trae una ventana al frente con las llamadas propias de Windows Forms.
    /// </summary>
    internal static class WindowHelper
    {
        public static void ForceWindowToFront(Form form)
        {
            form.TopMost = true;
            form.Activate();
            form.BringToFront();
        }
    }
}
