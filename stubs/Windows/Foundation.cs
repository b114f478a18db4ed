// Stand-in for the phone's Windows Runtime (Windows.Foundation, Windows.System, Windows.UI.Core,
// Windows.Data.Xml.Dom): only the types and members the project calls. An operation with nothing
// to wait for completes at once; the UI thread is one dispatcher queue with a SynchronizationContext.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>
    /// Windows' IAsyncAction also has Completed, GetResults, ErrorCode, Id and Close; this stub
    /// keeps only Status and Cancel.
    /// </summary>
    public interface IAsyncAction
    {
        AsyncStatus Status { get; }
        void Cancel();
    }

    /// <summary>An action that is started, then completed or cancelled; awaitable.</summary>
    internal sealed class AsyncAction : IAsyncAction
    {
        private readonly TaskCompletionSource<bool> _done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private volatile int _status;
        public AsyncStatus Status => (AsyncStatus)_status;
        /// <summary>
        /// Awaiting an action cancelled here ends normally, while awaiting a cancelled Windows
        /// action throws OperationCanceledException.
        /// </summary>
        public void Cancel() { Interlocked.CompareExchange(ref _status, (int)AsyncStatus.Canceled, (int)AsyncStatus.Started); _done.TrySetResult(false); }
        internal void Complete() { Interlocked.CompareExchange(ref _status, (int)AsyncStatus.Completed, (int)AsyncStatus.Started); _done.TrySetResult(true); }
        internal Task Task => _done.Task;
    }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter GetAwaiter(this global::Windows.Foundation.IAsyncAction action)
        {
            // Only actions made by this stub can be awaited; the Windows extension awaits any
            // IAsyncAction.
            return ((global::Windows.Foundation.AsyncAction)action).Task.GetAwaiter();
        }
    }
}

namespace Windows.Foundation.Collections
{
    public interface IPropertySet : IDictionary<string, object> { }

    public class ValueSet : Dictionary<string, object>, IPropertySet { }
}

namespace Windows.System
{
    /// <summary>
    /// The values match Windows, but keys such as Escape, Shift and F1 have no names here.
    /// </summary>
    public enum VirtualKey
    {
        None = 0, Back = 8, Enter = 13, Space = 32, PageUp = 33, PageDown = 34, End = 35, Home = 36,
        Left = 37, Up = 38, Right = 39, Down = 40, Insert = 45, Delete = 46,
        Number0 = 48, Number1, Number2, Number3, Number4, Number5, Number6, Number7, Number8, Number9,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        NumberPad0 = 96, NumberPad1, NumberPad2, NumberPad3, NumberPad4, NumberPad5, NumberPad6, NumberPad7, NumberPad8, NumberPad9,
        Multiply = 106, Add = 107, Subtract = 109, Divide = 111
    }
}

namespace Windows.System.Threading
{
    using Windows.Foundation;

    public delegate void WorkItemHandler(IAsyncAction operation);
    public enum WorkItemPriority { Low = -1, Normal = 0, High = 1 }
    [Flags] public enum WorkItemOptions { None = 0, TimeSliced = 1 }

    public static class ThreadPool
    {
        /// <summary>Runs the handler on a worker thread; it sees Started until the action is cancelled.</summary>
        public static IAsyncAction RunAsync(WorkItemHandler handler, WorkItemPriority priority, WorkItemOptions options)
        {
            var action = new AsyncAction();
            var thread = new Thread(() => { try { handler(action); } finally { action.Complete(); } }) { IsBackground = true, Name = "work item" };
            thread.Start();
            return action;
        }
    }
}

namespace Windows.UI
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }
        public override string ToString() { return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B); }
    }

    /// <summary>
    /// Only three colours are named here, so FromName gives null for the others Windows defines.
    /// </summary>
    public static class Colors
    {
        public static Color Black => Color.FromArgb(255, 0, 0, 0);
        public static Color DarkGreen => Color.FromArgb(255, 0, 100, 0);
        public static Color DarkRed => Color.FromArgb(255, 139, 0, 0);

        internal static Color? FromName(string name)
        {
            var property = typeof(Colors).GetProperty(name, global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.IgnoreCase);
            return property == null ? (Color?)null : (Color)property.GetValue(null);
        }
    }
}

namespace Windows.UI.Core
{
    using Windows.Foundation;

    public enum CoreDispatcherPriority { Idle = -2, Low = -1, Normal = 0, High = 1 }
    public enum CoreWindowActivationState { CodeActivated = 0, Deactivated = 1, PointerActivated = 2 }
    public delegate void DispatchedHandler();

    /// <summary>The UI thread's queue: one thread runs what is posted, in order.</summary>
    public sealed class CoreDispatcher
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private int _pending;
        internal Thread Thread { get; private set; }
        internal static CoreDispatcher Main { get; } = new CoreDispatcher();

        public bool HasThreadAccess => Thread == global::System.Threading.Thread.CurrentThread;

        /// <summary>
        /// Priority is ignored and callbacks run in posting order, where Windows runs higher
        /// priorities first.
        /// </summary>
        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            var action = new AsyncAction();
            Post(() => { try { agileCallback(); } finally { action.Complete(); } });
            return action;
        }

        internal void Post(Action action)
        {
            Interlocked.Increment(ref _pending);
            _queue.Add(action);
        }

        /// <summary>Starts the UI thread with its SynchronizationContext.</summary>
        internal void Start()
        {
            Thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
                foreach (var action in _queue.GetConsumingEnumerable())
                {
                    // An exception is printed and the queue goes on, while in Windows an unhandled
                    // UI-thread exception ends the app unless Application.UnhandledException
                    // handles it.
                    try { action(); }
                    catch (Exception e) { Console.Error.WriteLine("Unhandled exception: " + e); }
                    finally { Interlocked.Decrement(ref _pending); }
                }
            }) { Name = "UI", IsBackground = true };
            Thread.Start();
        }

        /// <summary>Runs an action on the UI thread and waits until the queue has nothing left to do.</summary>
        internal void Invoke(Action action)
        {
            Post(action);
            WaitIdle();
        }

        internal void WaitIdle()
        {
            for (int quiet = 0; quiet < 3; )
            {
                global::System.Threading.Thread.Sleep(10);
                quiet = Volatile.Read(ref _pending) == 0 ? quiet + 1 : 0;
            }
        }

        private sealed class DispatcherSynchronizationContext : SynchronizationContext
        {
            private readonly CoreDispatcher _dispatcher;
            public DispatcherSynchronizationContext(CoreDispatcher dispatcher) { _dispatcher = dispatcher; }
            public override void Post(SendOrPostCallback d, object state) { _dispatcher.Post(() => d(state)); }
            public override SynchronizationContext CreateCopy() { return this; }
        }
    }

    public sealed class CoreWindow
    {
        internal static CoreWindow Current { get; } = new CoreWindow();
        /// <summary>
        /// Every thread gets this window here; Windows gives null on a thread without one.
        /// </summary>
        public static CoreWindow GetForCurrentThread() { return Current; }
        /// <summary>
        /// Fixed at 480 by 800, where Windows reports the window's real size.
        /// </summary>
        public Rect Bounds { get; internal set; } = new Rect(0, 0, 480, 800);
        public CoreDispatcher Dispatcher => CoreDispatcher.Main;
    }

    public sealed class WindowActivatedEventArgs : EventArgs
    {
        public CoreWindowActivationState WindowActivationState { get; internal set; }
    }
}

namespace Windows.Data.Xml.Dom
{
    /// <summary>Thin wrappers over global::System.Xml for the tile templates.</summary>
    public interface IXmlNode
    {
        IXmlNode AppendChild(IXmlNode newChild);
    }

    public class XmlNode : IXmlNode
    {
        internal readonly global::System.Xml.XmlNode Node;
        internal XmlNode(global::System.Xml.XmlNode node) { Node = node; }
        internal static XmlNode Wrap(global::System.Xml.XmlNode node)
        {
            return node is global::System.Xml.XmlElement ? new XmlElement(node) : node == null ? null : new XmlNode(node);
        }
        public IXmlNode AppendChild(IXmlNode newChild) { Node.AppendChild(((XmlNode)newChild).Node); return newChild; }
        public string InnerText { get { return Node.InnerText; } set { Node.InnerText = value; } }
    }

    public sealed class XmlElement : XmlNode
    {
        internal XmlElement(global::System.Xml.XmlNode node) : base(node) { }
        public void SetAttribute(string name, string value) { ((global::System.Xml.XmlElement)Node).SetAttribute(name, value); }
    }

    public sealed class XmlNodeList
    {
        private readonly global::System.Xml.XmlNodeList _list;
        internal XmlNodeList(global::System.Xml.XmlNodeList list) { _list = list; }
        public IXmlNode Item(uint index) { return XmlNode.Wrap(_list.Item((int)index)); }
    }

    public sealed class XmlDocument
    {
        internal readonly global::System.Xml.XmlDocument Document = new global::System.Xml.XmlDocument();
        public void LoadXml(string xml) { Document.LoadXml(xml); }
        public XmlNodeList GetElementsByTagName(string tagName) { return new XmlNodeList(Document.GetElementsByTagName(tagName)); }
        public IXmlNode ImportNode(IXmlNode node, bool deep) { return XmlNode.Wrap(Document.ImportNode(((XmlNode)node).Node, deep)); }
        public string GetXml() { return Document.OuterXml; }
    }
}
