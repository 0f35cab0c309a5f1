using System.Windows;
using System.Windows.Controls;
using Winstaller.Sdk;

namespace Winstaller.Base
{
    /// <summary>
    /// Base class for Base-specific step views, built on the
    /// Winstaller.Sdk.StepViewBase class.
    /// </summary>
    public class StepViewBase : Winstaller.Sdk.StepViewBase
    {
        public StepViewBase() : base()
        {
        }
    }
}
