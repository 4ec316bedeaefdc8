// A plain stand-in of the Godot engine's C# API, for running the host without the engine; it is not
// the engine itself. This file: the scene tree (Node, SceneTree, Viewport, Window and the dialog
// windows). Nothing is rendered; the runner steps the tree with SceneTree.RunFrame.
namespace Godot;

/// <summary>
/// A node of the scene tree: children, a parent, groups, the enter/ready/exit order, processing and
/// deletion at the end of the frame, as the engine does them.
/// </summary>
public class Node : GodotObject
{
    /// <summary>The window lost focus.</summary>
    public const long NotificationWMWindowFocusOut = 1005;

    /// <summary>The application was resumed (mobile).</summary>
    public const long NotificationApplicationResumed = 2014;

    /// <summary>The application was paused (mobile).</summary>
    public const long NotificationApplicationPaused = 2015;

    /// <summary>The application got focus.</summary>
    public const long NotificationApplicationFocusIn = 2016;

    /// <summary>The application lost focus.</summary>
    public const long NotificationApplicationFocusOut = 2017;

    /// <summary>When a node runs its process callbacks and receives input.</summary>
    public enum ProcessModeEnum : long
    {
        /// <summary>As the nearest ancestor that is not Inherit (Pausable at the root).</summary>
        Inherit = 0,
        /// <summary>Only while the tree is not paused.</summary>
        Pausable = 1,
        /// <summary>Only while the tree is paused.</summary>
        WhenPaused = 2,
        /// <summary>Always.</summary>
        Always = 3,
        /// <summary>Never.</summary>
        Disabled = 4,
    }

    /// <summary>The engine names of Node's methods, for calls by name.</summary>
    public class MethodName
    {
        /// <summary>"add_child".</summary>
        public static readonly StringName AddChild = "add_child";
    }

    private static long _serial;
    private readonly List<Node> _children = new();
    private readonly HashSet<StringName> _groups = new();
    private Node? _parent;
    private SceneTree? _tree;
    private bool _readyFirst = true;
    private bool _readyNotified;
    private StringName _name = "";

    /// <summary>The node's name, unique among its siblings (a clashing or empty one is replaced when added).</summary>
    public StringName Name
    {
        get => _name;
        set
        {
            _name = value;
            _parent?.ValidateChildName(this);
        }
    }

    /// <summary>When this node processes (see <see cref="ProcessModeEnum"/>).</summary>
    public ProcessModeEnum ProcessMode { get; set; }

    /// <summary>The order of _Process among nodes: lower runs first; equal priorities keep tree order.</summary>
    public int ProcessPriority { get; set; }

    /// <summary>Called once, when the node and all its children are in the tree for the first time.</summary>
    public virtual void _Ready()
    {
    }

    /// <summary>Called every frame with the frame's time in seconds.</summary>
    public virtual void _Process(double delta)
    {
    }

    /// <summary>Called every physics tick with the tick's time in seconds.</summary>
    public virtual void _PhysicsProcess(double delta)
    {
    }

    /// <summary>Called for every input event, last node in tree order first, until one is handled.</summary>
    public virtual void _Input(InputEvent @event)
    {
    }

    /// <summary>Called for an input event that no _Input handled.</summary>
    public virtual void _UnhandledInput(InputEvent @event)
    {
    }

    /// <summary>Called when the node leaves the tree (after its children left).</summary>
    public virtual void _ExitTree()
    {
    }

    /// <summary>Adds a child. Inside the tree, the child (and its subtree) enters at once, and its _Ready
    /// runs before this returns.</summary>
    public void AddChild(Node node)
    {
        if (node._parent is not null)
        {
            GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
            return;
        }
        if (node == this)
        {
            GD.PushError($"Can't add child '{node.Name}' to itself.");
            return;
        }
        ValidateChildName(node);
        _children.Add(node);
        node._parent = this;
        if (_tree is not null)
        {
            node.PropagateEnterTree(_tree);
            if (_readyNotified) node.PropagateReady();
        }
    }

    /// <summary>Removes a child; a child inside the tree leaves it first (its _ExitTree runs).</summary>
    public void RemoveChild(Node node)
    {
        if (node._parent != this)
        {
            GD.PushError($"Cannot remove child '{node.Name}' as it is not a child of '{Name}'.");
            return;
        }
        if (node._tree is not null) node.PropagateExitTree();
        _children.Remove(node);
        node._parent = null;
    }

    /// <summary>The number of children.</summary>
    public int GetChildCount() => _children.Count;

    /// <summary>The child at <paramref name="idx"/>; a negative index counts from the end.</summary>
    public Node GetChild(int idx)
    {
        if (idx < 0) idx += _children.Count;
        if (idx < 0 || idx >= _children.Count)
        {
            GD.PushError($"Index p_index = {idx} is out of bounds (children count = {_children.Count}).");
            return null!;
        }
        return _children[idx];
    }

    /// <summary>The children, in order.</summary>
    public Node[] GetChildren() => _children.ToArray();

    /// <summary>The parent, or null.</summary>
    public Node? GetParent() => _parent;

    /// <summary>True while the node is in a scene tree.</summary>
    public bool IsInsideTree() => _tree is not null;

    /// <summary>The tree this node is in (null, with an error, outside a tree).</summary>
    public SceneTree GetTree()
    {
        if (_tree is null) GD.PushError("Parameter \"data.tree\" is null.");
        return _tree!;
    }

    /// <summary>The nearest viewport at or above this node (null outside a tree).</summary>
    public Viewport GetViewport()
    {
        if (_tree is null) return null!;
        for (Node? node = this; node is not null; node = node._parent)
            if (node is Viewport viewport) return viewport;
        return null!;
    }

    /// <summary>The window this node's viewport belongs to (null outside a tree).</summary>
    public Window GetWindow()
    {
        if (_tree is null)
        {
            GD.PushError("Condition \"!is_inside_tree()\" is true. Returning: nullptr");
            return null!;
        }
        for (Node? node = GetViewport(); node is not null; node = node._parent)
            if (node is Window window) return window;
        return null!;
    }

    /// <summary>The path from the root, such as "/root/Main/GameClock" (empty outside a tree).</summary>
    public NodePath GetPath()
    {
        if (_tree is null) return new NodePath("");
        var names = new List<string>();
        for (Node? node = this; node is not null; node = node._parent) names.Add(node.Name);
        names.Reverse();
        return new NodePath("/" + string.Join("/", names));
    }

    /// <summary>Puts the node in a group (see <see cref="SceneTree.GetNodesInGroup"/>).</summary>
    public void AddToGroup(StringName group) => _groups.Add(group);

    /// <summary>Deletes the node at the end of the current frame (after the process step): it leaves its
    /// parent, its children are deleted with it, and it is no longer a valid instance.</summary>
    public void QueueFree()
    {
        if (Freed || QueuedForDeletion) return;
        SceneTree? tree = _tree ?? SceneTree.Current;
        if (tree is null)
        {
            GD.PushError("Can't queue free a node when no SceneTree is available.");
            return;
        }
        QueuedForDeletion = true;
        tree.QueueDelete(this);
    }

    /// <summary>True when the node is in a group.</summary>
    internal bool IsInGroup(StringName group) => _groups.Contains(group);

    /// <summary>Whether the node may process now, from its effective process mode and the tree's pause.</summary>
    internal bool CanProcess()
    {
        if (_tree is null) return false;
        ProcessModeEnum mode = ProcessModeEnum.Pausable;
        for (Node? node = this; node is not null; node = node._parent)
            if (node.ProcessMode != ProcessModeEnum.Inherit)
            {
                mode = node.ProcessMode;
                break;
            }
        return mode switch
        {
            ProcessModeEnum.Disabled => false,
            ProcessModeEnum.Always => true,
            ProcessModeEnum.WhenPaused => _tree.Paused,
            _ => !_tree.Paused,
        };
    }

    /// <summary>This node and its subtree in tree order (pre-order), optionally not entering nested viewports.</summary>
    internal void CollectTree(List<Node> into, bool stopAtViewports)
    {
        into.Add(this);
        foreach (Node child in _children)
            if (!(stopAtViewports && child is Viewport)) child.CollectTree(into, stopAtViewports);
    }

    /// <summary>Deletes the node now: it leaves its parent (and the tree), and its children are deleted.</summary>
    internal void Free()
    {
        if (Freed) return;
        _parent?.RemoveChild(this);
        while (_children.Count > 0) _children[^1].Free();
        QueuedForDeletion = false;
        Freed = true;
    }

    /// <summary>Enters the tree, parent before children.</summary>
    internal void PropagateEnterTree(SceneTree tree)
    {
        _tree = tree;
        EnteredTree();
        foreach (Node child in _children.ToArray()) child.PropagateEnterTree(tree);
    }

    /// <summary>Readies the subtree, children before parent; _Ready runs only the first time.</summary>
    internal void PropagateReady()
    {
        _readyNotified = true;
        foreach (Node child in _children.ToArray()) child.PropagateReady();
        if (!_readyFirst) return;
        _readyFirst = false;
        _Ready();
    }

    /// <summary>Leaves the tree: children first (last child first), then this node's _ExitTree.</summary>
    internal void PropagateExitTree()
    {
        for (int i = _children.Count - 1; i >= 0; i--)
            if (i < _children.Count) _children[i].PropagateExitTree();
        _ExitTree();
        _readyNotified = false;
        _tree = null;
    }

    /// <summary>What a node kind does on entering the tree (canvas items queue a redraw, players autoplay).</summary>
    private protected virtual void EnteredTree()
    {
    }

    /// <summary>Gives a child with an empty or clashing name a generated one, as the engine does.</summary>
    private void ValidateChildName(Node child)
    {
        string name = child._name;
        bool clash = _children.Any(other => other != child && other._name == child._name);
        if (name.Length > 0 && !clash) return;
        long serial = Interlocked.Increment(ref _serial);
        string baseName = name.Length > 0 ? name : EngineClassName(child.GetType());
        child._name = "@" + baseName + "@" + serial;
    }

    /// <summary>The name of the nearest engine class a node type derives from (Node2D for a host's screen).</summary>
    private static string EngineClassName(Type type)
    {
        while (type.Assembly != typeof(Node).Assembly && type.BaseType is not null) type = type.BaseType;
        return type.Name;
    }
}

/// <summary>
/// The main loop over the node tree: a root window, groups, pause, quit, the deferred calls and the
/// deletions at the end of each frame.
/// <para>The runner's hooks: <c>new SceneTree()</c> (makes the root window and enters it), add the main
/// node under <see cref="Root"/>, then call <see cref="RunFrame"/> until it returns true, then
/// <see cref="Finish"/>, and exit with <see cref="ExitCode"/>.</para>
/// </summary>
public class SceneTree : GodotObject
{
    private readonly List<GodotObject> _deleteQueue = new();

    /// <summary>A tree with its root window ("/root") inside it; it becomes the current tree.</summary>
    public SceneTree()
    {
        Current = this;
        Root = new Window { Name = "root" };
        Root.ProcessMode = Node.ProcessModeEnum.Pausable;
        Root.PropagateEnterTree(this);
        Root.PropagateReady();
    }

    /// <summary>The last tree made: where input is dispatched and nodes outside a tree are queued for deletion.</summary>
    internal static SceneTree? Current { get; private set; }

    /// <summary>The root window.</summary>
    public Window Root { get; }

    /// <summary>While true, Pausable nodes neither process nor receive input.</summary>
    public bool Paused { get; set; }

    /// <summary>True once <see cref="Quit"/> was called; the runner ends after the current frame.</summary>
    public bool QuitRequested { get; private set; }

    /// <summary>The exit code the last <see cref="Quit"/> gave (0 before any).</summary>
    public int ExitCode { get; private set; }

    /// <summary>Asks to quit after the current frame with <paramref name="exitCode"/>.</summary>
    public void Quit(int exitCode = 0)
    {
        ExitCode = exitCode;
        QuitRequested = true;
    }

    /// <summary>The nodes in the tree that are in <paramref name="group"/>, in tree order.</summary>
    public Node[] GetNodesInGroup(StringName group)
    {
        var nodes = new List<Node>();
        Root.CollectTree(nodes, false);
        return nodes.Where(node => node.IsInGroup(group)).ToArray();
    }

    /// <summary>
    /// The runner's step: one frame as the engine orders it. The input events parsed since the last
    /// frame are flushed (action state, then _Input and _UnhandledInput); then one physics tick of
    /// <paramref name="delta"/> (_PhysicsProcess in tree order, deferred calls, deletions); then _Process by
    /// <see cref="Node.ProcessPriority"/>, the deferred calls (which include the queued redraws, so
    /// _Draw runs here) and the deletions; then <see cref="RenderingServerInstance.FramePostDraw"/>.
    /// Returns true when the host asked to quit.
    /// </summary>
    public bool RunFrame(double delta)
    {
        Input.FlushBufferedEvents();
        foreach (Node node in ProcessOrder(false))
            if (Runs(node)) node._PhysicsProcess(delta);
        MessageQueue.Flush();
        FlushDeleteQueue();
        foreach (Node node in ProcessOrder(true))
            if (Runs(node)) node._Process(delta);
        MessageQueue.Flush();
        FlushDeleteQueue();
        RenderingServer.Singleton.RaiseFramePostDraw();
        return QuitRequested;
    }

    /// <summary>The runner's end: pending deletions run, then every node leaves the tree (children
    /// first, so each _ExitTree runs) and is freed.</summary>
    public void Finish()
    {
        MessageQueue.Flush();
        FlushDeleteQueue();
        Root.PropagateExitTree();
        Root.Free();
    }

    /// <summary>Queues an object for deletion at the end of the frame.</summary>
    internal void QueueDelete(GodotObject item)
    {
        if (!_deleteQueue.Contains(item)) _deleteQueue.Add(item);
    }

    private List<Node> ProcessOrder(bool byPriority)
    {
        var nodes = new List<Node>();
        Root.CollectTree(nodes, false);
        return byPriority ? nodes.OrderBy(node => node.ProcessPriority).ToList() : nodes;
    }

    private static bool Runs(Node node) => !node.Freed && node.IsInsideTree() && node.CanProcess();

    private void FlushDeleteQueue()
    {
        while (_deleteQueue.Count > 0)
        {
            GodotObject item = _deleteQueue[0];
            _deleteQueue.RemoveAt(0);
            if (item is Node node) node.Free();
            else item.Freed = true;
        }
    }
}

/// <summary>A drawing surface with its own input dispatch; the root window is one.</summary>
public class Viewport : Node
{
    private ViewportTexture? _texture;
    private bool _inputHandled;

    /// <summary>Whether sub-windows are drawn inside this viewport rather than as own windows.</summary>
    public bool GuiEmbedSubwindows { get; set; } = true;

    /// <summary>Stops the event being dispatched further (to later _Input and to _UnhandledInput).</summary>
    public void SetInputAsHandled() => _inputHandled = true;

    /// <summary>The viewport's picture. Nothing is rendered here: its image is blank (opaque black).</summary>
    public ViewportTexture GetTexture() => _texture ??= new ViewportTexture(this);

    /// <summary>The picture size: the window's content scale size when set, else its size.</summary>
    internal virtual Vector2I PictureSize => new(0, 0);

    /// <summary>Moves a touch's position from screen pixels into the picture's, as the stretch draws it.</summary>
    private protected virtual void ToContent(InputEvent @event)
    {
    }

    /// <summary>Dispatches an event: _Input on the nodes of this viewport in reverse tree order, then
    /// _UnhandledInput likewise, skipping nodes that may not process, until the event is handled.</summary>
    internal void PushInput(InputEvent @event)
    {
        _inputHandled = false;
        ToContent(@event);
        var nodes = new List<Node>();
        CollectTree(nodes, true);
        for (int i = nodes.Count - 1; i >= 0 && !_inputHandled; i--)
            if (!nodes[i].Freed && nodes[i].IsInsideTree() && nodes[i].CanProcess()) nodes[i]._Input(@event);
        for (int i = nodes.Count - 1; i >= 0 && !_inputHandled; i--)
            if (!nodes[i].Freed && nodes[i].IsInsideTree() && nodes[i].CanProcess()) nodes[i]._UnhandledInput(@event);
    }
}

/// <summary>A window: the root of the tree, or a dialog.</summary>
public class Window : Viewport
{
    /// <summary>The window's size in screen pixels.</summary>
    public Vector2I Size { get; set; } = new(1152, 648);

    /// <summary>The logical size the content is drawn at and stretched from ((0, 0): the window size).</summary>
    public Vector2I ContentScaleSize { get; set; }

    /// <summary>The title.</summary>
    public string Title { get; set; } = "";

    /// <summary>Whether the window is shown.</summary>
    public bool Visible { get; set; } = true;

    /// <summary>Shows the window, at least <paramref name="minsize"/> large.</summary>
    public void PopupCentered(Vector2I? minsize = null)
    {
        if (minsize is { } min) Size = new Vector2I(Math.Max(Size.X, min.X), Math.Max(Size.Y, min.Y));
        Visible = true;
    }

    /// <inheritdoc/>
    internal override Vector2I PictureSize => ContentScaleSize.X > 0 && ContentScaleSize.Y > 0 ? ContentScaleSize : Size;

    /// <summary>The content is scaled by the tighter axis to fit the window and centred (aspect kept).</summary>
    private protected override void ToContent(InputEvent @event)
    {
        Vector2 content = PictureSize, window = Size;
        float scale = Math.Min(window.X / content.X, window.Y / content.Y);
        Vector2 margin = (window - content * scale) * 0.5f;
        switch (@event)
        {
            case InputEventScreenTouch touch: touch.Position = (touch.Position - margin) * (1 / scale); break;
            case InputEventScreenDrag drag: drag.Position = (drag.Position - margin) * (1 / scale); break;
        }
    }
}

/// <summary>A dialog window with an OK button.</summary>
public class AcceptDialog : Window
{
#pragma warning disable CS0067 // headless, no one closes the dialog
    /// <summary>Raised when the dialog is closed without choosing.</summary>
    public event Action? Canceled;
#pragma warning restore CS0067

    /// <summary>A dialog starts hidden.</summary>
    public AcceptDialog() => Visible = false;
}

/// <summary>A file chooser window. Headless, no one chooses: its events are never raised.</summary>
public class FileDialog : AcceptDialog
{
    /// <summary>What the dialog chooses.</summary>
    public enum FileModeEnum : long
    {
        /// <summary>One existing file.</summary>
        OpenFile = 0,
    }

    /// <summary>Which files the dialog browses.</summary>
    public enum AccessEnum : long
    {
        /// <summary>The whole file system.</summary>
        Filesystem = 2,
    }

    /// <summary>The handler of <see cref="FileSelected"/>.</summary>
    public delegate void FileSelectedEventHandler(string path);

#pragma warning disable CS0067 // headless, no one chooses a file
    /// <summary>Raised with the chosen file's path.</summary>
    public event FileSelectedEventHandler? FileSelected;
#pragma warning restore CS0067

    /// <summary>What the dialog chooses.</summary>
    public FileModeEnum FileMode { get; set; }

    /// <summary>Which files the dialog browses.</summary>
    public AccessEnum Access { get; set; }

    /// <summary>Whether the file mode sets the title.</summary>
    public bool ModeOverridesTitle { get; set; } = true;

    /// <summary>Adds a file filter such as "*.gen, *.md"; headless, there is no list to filter.</summary>
    public void AddFilter(string filter, string description = "")
    {
    }
}
