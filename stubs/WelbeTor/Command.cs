// Stand-in for the CAD host (not the host itself): see the README.
using System;
using System.Collections.Generic;
using System.Windows;
using WelbeTor.Model;

namespace WelbeTor.Command
{
    public enum PropertiesWindowHeaderButton
    {
        Ok,
        OK = Ok,
        Cancel,
        Apply,
        Close,
        Commit,
        Backward,
        Deselect,
        Edit,
        Zoom,
        Help,
        ExportNodesButton,
        SettingsButton,
        ShowProjectionDefinitionButton
    }

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(View window)
        {
            Window = window;
        }

        // The view the event comes from.
        public View Window { get; }
    }

    public class KeyEventArgs : CommandEventArgs
    {
        public KeyEventArgs(KeyCode code, int x, int y, View window, ModelObject selectedObject)
            : base(window)
        {
            Code = code;
            X = new IntPtr(x);
            Y = new IntPtr(y);
            SelectedObject = selectedObject;
        }

        public KeyCode Code { get; }

        // Pixel position in the view.
        public IntPtr X { get; }
        public IntPtr Y { get; }

        // The object under the cursor, if any.
        public ModelObject SelectedObject { get; }
        public bool Handled { get; set; }
    }

    public class InitializeEventArgs : EventArgs
    {
    }

    public class ExitEventArgs : EventArgs
    {
    }

    public class PickPointEventArgs : EventArgs
    {
    }

    public class PropetiesWindowHeaderButtonPressedEventArgs : EventArgs
    {
        public PropetiesWindowHeaderButtonPressedEventArgs(PropertiesWindowHeaderButton button)
        {
            Button = button;
        }

        public PropertiesWindowHeaderButton Button { get; }
    }

    public delegate void PropetiesWindowHeaderButtonPressedEventHandler(object sender, PropetiesWindowHeaderButtonPressedEventArgs e);

    // A WPF element shown in a command's properties window.
    public class PropertiesWindowWpfForm
    {
        // Kept as object so that the type (and a properties window holding forms) loads where
        // WPF cannot; only the constructor and Element touch WPF types.
        private readonly object _element;

        public PropertiesWindowWpfForm(UIElement element)
        {
            _element = element;
        }

        public UIElement Element => (UIElement)_element;
    }

    // The panel a running command shows: a caption, header buttons and WPF forms.
    public class PropertiesWindow
    {
        public enum HeaderType
        {
            Standard,
            Regular,
            Full,
            Nodes,
            OkCancel,
            OkCancelZoom
        }

        private readonly List<PropertiesWindowWpfForm> _forms = new List<PropertiesWindowWpfForm>();

        public PropertiesWindow()
        {
        }

        public event PropetiesWindowHeaderButtonPressedEventHandler HeaderButtonPressed;

        public string Caption { get; set; }
        public HeaderType PropertiesHeaderType { get; set; }
        public IReadOnlyList<PropertiesWindowWpfForm> WpfForms => _forms.AsReadOnly();

        // The stand-in shows no header buttons.
        protected void EnableHeaderButton(PropertiesWindowHeaderButton button, bool enable)
        {
        }

        protected void AppendWpfForm(PropertiesWindowWpfForm form) => _forms.Add(form);
    }

    // An interactive command: Run starts it, the host then sends it keys, mouse clicks, selections
    // and header-button presses until Terminate.
    public abstract class PluginCommand
    {
        protected PluginCommand(Plugin plugin)
        {
            Plugin = plugin;
        }

        public Plugin Plugin { get; }
        public virtual int ID => 0;
        public PropertiesWindow PropertiesWindow { get; protected set; }
        public bool IsRunning { get; private set; }
        public bool HasExited { get; private set; }

        // The document and view the command was started in.
        public Document CommandDocument { get; private set; }
        public View CommandView { get; private set; }

        // Starts the command in the view's document, ending the one running there.
        public void Run(View view)
        {
            CommandView = view;
            CommandDocument = view?.Document ?? Application.ActiveDocument;
            CommandDocument?.RunningCommand?.Terminate();
            if (CommandDocument != null)
                CommandDocument.RunningCommand = this;
            IsRunning = true;
            OnInitialize(new InitializeEventArgs());
        }

        public void Terminate()
        {
            if (!IsRunning)
                return;
            IsRunning = false;
            HasExited = true;
            if (CommandDocument != null && CommandDocument.RunningCommand == this)
                CommandDocument.RunningCommand = null;
            OnExit(new ExitEventArgs());
        }

        public virtual void OnInitialize(InitializeEventArgs e)
        {
        }

        public virtual void OnExit(ExitEventArgs e)
        {
        }

        public virtual void OnKeyPressed(KeyEventArgs e)
        {
        }

        public virtual void OnSelect(SelectEventArgs e)
        {
        }
    }
}
