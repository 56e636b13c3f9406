// Stand-in for the Office add-in runtime (VSTO: Microsoft.Office.Tools and friends): add-in lifecycle, task panes, ribbon factory.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index)
        {
        }
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public class RibbonFactory
    {
    }

    public abstract class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory factory)
        {
        }
    }
}

namespace Microsoft.Office.Tools.Word
{
    public class ApplicationFactory
    {
        private readonly Microsoft.Office.Tools.Ribbon.RibbonFactory ribbonFactory = new Microsoft.Office.Tools.Ribbon.RibbonFactory();

        public ApplicationFactory(Microsoft.Office.Interop.Word.Application application)
        {
        }

        public event Action<CustomTaskPane> TaskPaneAdded;
        public event Action<CustomTaskPane> TaskPaneRemoved;

        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider,
            object hostItemProvider, string primaryCookie, string identifier, object containerComponent)
        {
            return new CustomTaskPaneCollection(this);
        }

        public SmartTagCollection CreateSmartTagCollection(IServiceProvider serviceProvider,
            object hostItemProvider, string primaryCookie, string identifier, object containerComponent)
        {
            return new SmartTagCollection();
        }

        public Microsoft.Office.Tools.Ribbon.RibbonFactory GetRibbonFactory()
        {
            return ribbonFactory;
        }

        internal void Added(CustomTaskPane pane)
        {
            Action<CustomTaskPane> handler = TaskPaneAdded;
            if (handler != null) { handler(pane); }
        }

        internal void Removed(CustomTaskPane pane)
        {
            Action<CustomTaskPane> handler = TaskPaneRemoved;
            if (handler != null) { handler(pane); }
        }
    }
}

namespace Microsoft.Office.Tools
{
    // What the add-in's cached-data hooks ask of the host; this stand-in has none (DataHost is null).
    public interface ICachedDataHost
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
        void StartCaching(object hostItem, string memberName);
        void StopCaching(object hostItem, string memberName);
        bool IsCached(object hostItem, string memberName);
        bool NeedsFill(object hostItem, string memberName);
    }

    public abstract class AddInBase
    {
        private readonly IServiceProvider serviceProvider;

        protected AddInBase(Microsoft.Office.Tools.Word.ApplicationFactory factory, IServiceProvider serviceProvider,
            string primaryCookie, string identifier)
        {
            this.serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected ICachedDataHost DataHost
        {
            get { return null; }
        }

        // Host entries: what Word does when it loads the add-in, asks for its ribbon, and unloads it.
        public void Load()
        {
            Initialize();
            InitializeDataBindings();
            FinishInitialization();
        }

        public IRibbonExtensibility RequestRibbon()
        {
            return CreateRibbonExtensibilityObject();
        }

        public void Unload()
        {
            OnShutdown();
        }

        protected virtual void Initialize()
        {
        }

        protected virtual void InitializeDataBindings()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual void OnStartup()
        {
            EventHandler handler = Startup;
            if (handler != null) { handler(this, EventArgs.Empty); }
        }

        protected virtual void OnShutdown()
        {
            EventHandler handler = Shutdown;
            if (handler != null) { handler(this, EventArgs.Empty); }
        }

        protected void BeginInit()
        {
        }

        protected void EndInit()
        {
        }

        protected T GetHostItem<T>(Type type, string primaryCookie)
        {
            return (T)serviceProvider.GetService(type);
        }

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }
    }

    public class CustomTaskPane
    {
        private bool visible;

        internal CustomTaskPane(UserControl control, string title)
        {
            Control = control;
            Title = title;
        }

        public event EventHandler VisibleChanged;

        public UserControl Control { get; private set; }
        public string Title { get; private set; }
        /// <summary>
        /// Width is a plain stored value and nothing is resized, unlike Word's task pane.
        /// </summary>
        public int Width { get; set; }

        public bool Visible
        {
            get { return visible; }
            set
            {
                if (visible == value) { return; }
                // Only the flag is stored and VisibleChanged raised. No pane is shown, unlike
                // Word's custom task pane, which opens beside the document window.
                visible = value;
                EventHandler handler = VisibleChanged;
                if (handler != null) { handler(this, EventArgs.Empty); }
            }
        }
    }

    public class CustomTaskPaneCollection : IDisposable
    {
        private readonly Microsoft.Office.Tools.Word.ApplicationFactory factory;
        private readonly List<CustomTaskPane> panes = new List<CustomTaskPane>();

        internal CustomTaskPaneCollection(Microsoft.Office.Tools.Word.ApplicationFactory factory)
        {
            this.factory = factory;
        }

        public CustomTaskPane Add(UserControl control, string title)
        {
            CustomTaskPane pane = new CustomTaskPane(control, title);
            panes.Add(pane);
            factory.Added(pane);
            return pane;
        }

        public bool Remove(CustomTaskPane customTaskPane)
        {
            if (!panes.Remove(customTaskPane)) { return false; }
            factory.Removed(customTaskPane);
            return true;
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Dispose()
        {
            foreach (CustomTaskPane pane in panes.ToArray()) { Remove(pane); }
        }
    }

    public class SmartTagCollection : IDisposable
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Dispose()
        {
        }
    }
}
