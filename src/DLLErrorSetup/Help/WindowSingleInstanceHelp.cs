/*
 * Uses the Visual Basic application framework with IsSingleInstance set. OnStartup returns false,
 * so Run ends after startup without running a main form.
 */
using Microsoft.VisualBasic.ApplicationServices;

/// <summary>
/// 功能：处理应用 程序为单例模式
/// </summary>
namespace DLLErrorSetup.Help
{
    public class WindowSingleInstanceHelp : WindowsFormsApplicationBase
    {
        public WindowSingleInstanceHelp()
        {
            IsSingleInstance = true;
        }

        protected override bool OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            return false;
        }
    }
}
