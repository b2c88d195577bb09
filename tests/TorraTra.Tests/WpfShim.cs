/*
 * Test helper: the few WPF and Windows Forms types that the linked ViewModels name, which cannot
 * load on Linux. RoutedUICommand only keeps its text and name; MessageBox records what it was
 * asked to show and answers OK; ComputerInfo reports the memory the runtime sees.
 */
using System;
using System.Collections.Generic;

namespace System.Windows.Input {
    public class RoutedUICommand {
        public RoutedUICommand(string text, string name, Type ownerType) { Text = text; Name = name; }
        public string Text { get; }
        public string Name { get; }
    }
}

namespace System.Windows {
    public enum MessageBoxButton { OK, OKCancel, YesNoCancel, YesNo }
    public enum MessageBoxImage { None = 0, Error = 16, Question = 32, Exclamation = 48, Warning = 48, Information = 64 }
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public static class MessageBox {
        public static readonly List<string> Shown = new List<string>();
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon) {
            lock (Shown) Shown.Add(text);
            return MessageBoxResult.OK;
        }
    }
}

namespace Microsoft.VisualBasic.Devices {
    public class ComputerInfo {
        public ulong TotalPhysicalMemory => (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
    }
}
