using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Winstaller.Sdk
{
    /// <summary>
    /// Names the console view of a step, by type or by type name (full or simple name).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ConsoleViewAttribute : Attribute
    {
        public ConsoleViewAttribute(Type viewType)
        {
            ViewType = viewType;
        }

        public ConsoleViewAttribute(string viewTypeName)
        {
            ViewTypeName = viewTypeName;
        }

        public Type? ViewType { get; }
        public string? ViewTypeName { get; }
    }

    /// <summary>
    /// Names the WPF view of a step, by type or by type name (full or simple name).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class WindowsViewAttribute : Attribute
    {
        public WindowsViewAttribute(Type viewType)
        {
            ViewType = viewType;
        }

        public WindowsViewAttribute(string viewTypeName)
        {
            ViewTypeName = viewTypeName;
        }

        public Type? ViewType { get; }
        public string? ViewTypeName { get; }
    }

    /// <summary>
    /// Console-side page of a step: it talks to the user and ends by raising the step's event.
    /// </summary>
    public interface IConsoleStepView
    {
        Task ExecuteAsync(IStep step, IConsoleContext context);
    }

    /// <summary>
    /// Reads the attributes a step type declares.
    /// </summary>
    public static class StepReader
    {
        public static ConsoleViewAttribute? GetConsoleView(Type stepType)
        {
            return (ConsoleViewAttribute?)Attribute.GetCustomAttribute(stepType, typeof(ConsoleViewAttribute));
        }

        public static WindowsViewAttribute? GetWindowsView(Type stepType)
        {
            return (WindowsViewAttribute?)Attribute.GetCustomAttribute(stepType, typeof(WindowsViewAttribute));
        }

        public static IEnumerable<string> GetStepNames(Type stepType)
        {
            var attr = (StepAttribute?)Attribute.GetCustomAttribute(stepType, typeof(StepAttribute));
            return attr?.Names.Where(n => !string.IsNullOrWhiteSpace(n)) ?? Enumerable.Empty<string>();
        }
    }
}
