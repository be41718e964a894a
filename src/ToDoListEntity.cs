using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.SimplSharp.CrestronIO;
using GalmeVia.UITiles.ToDoList;

public class ToDoListEntity : ReflectedAttributeDriverEntity
{
	/// <summary>
	/// The list shows 20 entries. A 21st one is turned away.
	/// </summary>
	private const int MaxItems = 20;

	private const string IconItems = "icList";
	private const string IconDone = "icCheckmarkRound";

	private const string ListFullError = "The list is full. Remove completed items first.";

	// /nvram keeps the list through a reboot.
	private const string NvramDir = "/nvram";

	// One driver per program slot, so the file name carries the DriverId: two lists never share one file.
	private readonly string _filePath;

	// A tick writes again at most this long after it happens. More ticks inside the window merge into one write.
	private const long SaveDebounceMs = 250L;

	private readonly OnlineMembers _online = new OnlineMembers();
	private readonly IComponentLogger _log;
	private readonly RuntimeUi _ui;
	private readonly TileUiDefinition _tile;
	private readonly object _lock = new object();
	private readonly List<TodoItem> _items = new List<TodoItem>();
	private string _draft = "";

	// _lock orders the items. _fileLock orders the file. A tick on the touchpanel and the Dispose below can reach the file at the same time.
	private readonly object _fileLock = new object();
	private Timer _saveTimer;
	private bool _dirty;

	// Whether the tile shows on the room and home pages. Set from the configuration.
	private bool _showInRoom = true;
	private bool _showInHome;

	internal DataDrivenConfigurationController ConfigurationController { get; private set; }

	public ToDoListEntity(DriverControllerCreationArgs args, DriverImplementationResources resources) : base("$root")
	{
		_log = resources.Logger.GetComponentLogger("OTHR - ", "ToDoList");

		// An empty DriverId falls back to "default", so such drivers share the one file.
		_filePath = Path.Combine(NvramDir, "ToDoList_" + (string.IsNullOrEmpty(args.DriverId) ? "default" : args.DriverId) + "_Items.txt");

		var configControllerArgs = DataDrivenConfigurationControllerArgs.FromResources(args, resources, ControllerId);
		ConfigurationController = new DelegateDataDrivenConfigurationController(configControllerArgs,
			ApplyConfigurationItems, null, null);

		RegisterObjectWithAttributes(_online);

		var tileProperty = UiDefinitionProperty.LoadFromDirectoryIfExists(
			args.DriverDataDirectoryPath, resources.InitLogger, LogEntryLevel.Warning);
		if (tileProperty != null)
		{
			_tile = new TileUiDefinition(tileProperty);
			AddProperty(_tile.Property, "extension:uiDefinition", _tile.Property);
		}
		else
		{
			_log.Error("UiDefinition.xml not found: the tile will be missing");
		}

		// Without this, commands from the page never reach the code.
		AddCommand(this, "extension:doCommand",
			new ExtensionDoCommandExecutor(GetCommand, _log));

		AddCommand(this, "extension:setPropertyValue",
			new ExtensionSetPropertyValueExecutor(GetCommand, _log));

		_ui = new RuntimeUi(_log, (id, p) => AddProperty(this, id, p), (id, c) => AddCommand(this, id, c),
			(id, v) => NotifyPropertyChanged(id, v));

		_ui.AddText("status", "");
		_ui.AddText("tileIcon", IconDone);
		_ui.AddText("mainPageTitle", "");

		for (int i = 0; i < MaxItems; i++) AddRow(i);

		// The page's own text box and its "Add" button.
		_ui.AddText("newItem", "");
		_ui.AddText("newItemError", "");
		_ui.AddSetter("newItem", DriverEntityValueType.String, v => Typed(RuntimeUi.TextArg(v)));
		_ui.AddPageCommand("addFromPage", AddFromPage);

		_ui.AddBool("canRemoveCompleted", false);

		// The actions the program can call, one row each; arguments arrive as a dictionary rather than positionally.
		_ui.AddAction("addItem", "Add item", TextParameter(), a =>
		{
			if (!AddItem(ItemArg(a))) _log.Warning("Add item: the list is full ({0} items)", MaxItems);
		});
		_ui.AddAction("tickOff", "Tick off item", TextParameter(), a => TickOff(ItemArg(a)));
		_ui.AddAction("removeItem", "Remove item", TextParameter(), a => RemoveItem(ItemArg(a)));
		_ui.AddAction("removeCompleted", "Remove completed items", null, a => RemoveCompleted());

		// Before Registered: the first push carries the full list, not an empty one that fills in afterwards.
		LoadItems();
		PushList();

		// Register now that the setters and the list are in place.
		_ui.Registered = true;
	}

	public override void Dispose()
	{
		// The last tick inside the debounce window is saved here or it is lost.
		try
		{
			lock (_fileLock)
			{
				// Stopping the timer first keeps it from firing after the final save below.
				if (_saveTimer != null) { _saveTimer.Dispose(); _saveTimer = null; }
			}
			SaveIfChanged();
		}
		catch (Exception ex)
		{
			_log.Error("Dispose FAILED: {0}", ex.Message);
		}
		finally
		{
			base.Dispose();
		}
	}

	/// <summary>
	/// Applies the configuration items: the page title and the pages that show the tile.
	/// </summary>
	private ConfigurationItemErrors ApplyConfigurationItems(
		DataDrivenConfigurationController.ApplyConfigurationAction action,
		string stepId,
		IDictionary<string, DriverEntityValue?> values)
	{
		// Any other action changes nothing and reports no errors.
		if (action != DataDrivenConfigurationController.ApplyConfigurationAction.Apply &&
			action != DataDrivenConfigurationController.ApplyConfigurationAction.GetCurrentValue)
		{
			return null;
		}

		try
		{
			DriverEntityValue? v;

			if (values.TryGetValue("MainPageTitle", out v) && v.HasValue)
				_ui.PushText("mainPageTitle", v.Value.GetValue<string>());

			// ShowInRoom and ShowInHome together decide which pages show the tile.
			if (values.TryGetValue("ShowInRoom", out v) && v.HasValue) _showInRoom = v.Value.GetValue<bool>();
			if (values.TryGetValue("ShowInHome", out v) && v.HasValue) _showInHome = v.Value.GetValue<bool>();

			// A document comes back only when there is a tile; without one the page flags are kept
			// but nothing is sent.
			string doc = _tile != null ? _tile.Update(_showInRoom, _showInHome) : null;
			if (doc != null)
			{
				NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(doc));
			}
		}
		catch (Exception ex)
		{
			_log.Error("Applying the settings FAILED: {0}", ex.Message);
		}
		return null;
	}

	/// <summary>
	/// Returns false when the list is full, so the caller can say so.
	/// </summary>
	private bool AddItem(string name)
	{
		// An empty or whitespace-only name returns true, not false, so neither caller reports
		// "list full" for it; nothing is stored and nothing is pushed.
		name = CleanName(name);
		if (name.Length == 0) return true;                              // an empty name adds nothing.
		lock (_lock)
		{
			if (_items.Count >= MaxItems) return false;
			_items.Add(new TodoItem(name, false));
			_dirty = true;
		}
		ListChanged();
		return true;
	}

	/// <summary>
	/// Ticks off the first item with the name that is still to do.
	/// </summary>
	private void TickOff(string name)
	{
		lock (_lock)
		{
			// Skips items already done, so with two items of the same name a second tick reaches
			// the second one.
			int i = _items.FindIndex(x => !x.Done && SameName(x.Name, name));
			if (i < 0) return;
			_items[i].Done = true;
			_dirty = true;
		}
		ListChanged();
	}

	/// <summary>
	/// Removes the first item with the name.
	/// </summary>
	private void RemoveItem(string name)
	{
		lock (_lock)
		{
			int i = _items.FindIndex(x => SameName(x.Name, name));
			if (i < 0) return;
			_items.RemoveAt(i);
			_dirty = true;
		}
		ListChanged();
	}

	private void RemoveCompleted()
	{
		lock (_lock)
		{
			if (_items.RemoveAll(x => x.Done) == 0) return;
			_dirty = true;
		}
		ListChanged();
	}

	private void AddRow(int i)
	{
		string p = "item" + (i + 1).ToString();

		_ui.AddText(p + "Label", "");
		_ui.AddBool(p + "Done", false);
		_ui.AddBool(p + "Visible", false);

		int row = i;
		_ui.AddSetter(p + "Done", DriverEntityValueType.Boolean, v => RowTicked(row, RuntimeUi.BoolArg(v)));
	}

	/// <summary>
	/// The setter behind a row's check box. The list is pushed back either way, so the page always shows what is stored.
	/// </summary>
	private void RowTicked(int row, bool done)
	{
		lock (_lock)
		{
			// A row past the end of the list, or a box already in the stored state, changes
			// nothing, but ListChanged still runs so the page is put back to the stored value.
			if (row < _items.Count && _items[row].Done != done)
			{
				_items[row].Done = done;
				_dirty = true;
			}
		}
		ListChanged();
	}

	/// <summary>
	/// The text typed in the page's text box.
	/// </summary>
	private void Typed(string text)
	{
		lock (_lock)
		{
			_draft = text ?? "";
		}
	}

	/// <summary>
	/// The page's own "Add" button on the text box. The same rules as the "Add item" action; a full list is said on the page, not in the log.
	/// </summary>
	private void AddFromPage()
	{
		string name;
		// The draft is copied under the lock so a keystroke arriving meanwhile cannot change the
		// name half-way through the add.
		lock (_lock) { name = _draft; }

		if (!AddItem(name))
		{
			_ui.PushText("newItemError", ListFullError);
			return;
		}

		// The box is only cleared when the add went through; on a full list the typed text stays
		// for another try.
		lock (_lock) { _draft = ""; }
		_ui.Repush("newItem");
	}

	/// <summary>
	/// One push sequence for whatever changed. "Remove completed" while nothing is done returns before it gets here.
	/// </summary>
	private void ListChanged()
	{
		// Batches the 60 row values and the summary values into one update rather than many.
		using (PropertyChangeTracker.StartBatchedUpdate(false))
		{
			PushList();
		}
		ScheduleSave();
	}

	/// <summary>
	/// Every row is pushed. Hidden rows are cleared rather than removed.
	/// </summary>
	private void PushList()
	{
		TodoItem[] snap;
		// The snapshot is taken under _lock and the pushes happen outside it, so page
		// notifications never run while the list is locked.
		lock (_lock)
		{
			snap = new TodoItem[_items.Count];
			for (int i = 0; i < snap.Length; i++)
				snap[i] = new TodoItem(_items[i].Name, _items[i].Done);
		}

		int toDo = 0;
		bool anyDone = false;

		for (int i = 0; i < MaxItems; i++)
		{
			string p = "item" + (i + 1).ToString();
			// Rows at or past the item count are hidden and blanked. With 3 items, rows item4 to
			// item20 get an empty label, unticked and not visible.
			bool visible = i < snap.Length;

			_ui.PushText(p + "Label", visible ? snap[i].Name : "");
			_ui.PushBool(p + "Done", visible && snap[i].Done);
			_ui.PushBool(p + "Visible", visible);

			if (visible)
			{
				if (snap[i].Done) anyDone = true;
				else toDo++;
			}
		}

		_ui.PushBool("canRemoveCompleted", anyDone);
		// Counts only items still to do: 5 items with 2 done gives "3 to do".
		_ui.PushText("status", toDo == 0 ? "Nothing to do" : toDo.ToString() + " to do");
		_ui.PushText("tileIcon", toDo == 0 ? IconDone : IconItems);

		// The "list full" message is cleared as soon as one slot is free, e.g. after a removal
		// brings 20 items down to 19.
		if (snap.Length < MaxItems) _ui.PushText("newItemError", "");
	}

	// ---------------------------------------------------------------------
	// The list on disk. Plain text, one line per item (the first character says whether it is done).
	// ---------------------------------------------------------------------

	private void ScheduleSave()
	{
		lock (_fileLock)
		{
			if (_saveTimer == null)
			{
				// One-shot timer: every change restarts it, so a burst of changes ends in a single
				// write 250 ms after the last one.
				_saveTimer = new Timer(s => SaveIfChanged(), null, SaveDebounceMs, Timeout.Infinite);
			}
			else
			{
				_saveTimer.Change(SaveDebounceMs, Timeout.Infinite);
			}
		}
	}

	private void SaveIfChanged()
	{
		// _fileLock is taken before _lock here; nothing takes them in the other order, so the two
		// cannot deadlock.
		lock (_fileLock)
		{
			StringBuilder sb = new StringBuilder();
			lock (_lock)
			{
				// _dirty is read and cleared under _lock while the text is built, so a change made
				// after this point sets it again and the next timer run writes it.
				if (!_dirty) return;
				_dirty = false;
				foreach (var it in _items)
					sb.Append(it.Done ? "1\t" : "0\t").Append(it.Name).Append('\n');
			}

			try
			{
				if (!Directory.Exists(NvramDir)) Directory.CreateDirectory(NvramDir);

				string tmp = _filePath + ".new";
				using (var w = new StreamWriter(tmp, false, new UTF8Encoding(false)))
					w.Write(sb.ToString());

				// Delete first because File.Move fails when the target exists. The new text is
				// complete on disk before the old file goes.
				if (File.Exists(_filePath)) File.Delete(_filePath);
				File.Move(tmp, _filePath);
			}
			catch (Exception ex)
			{
				_log.Error("Saving the list FAILED: {0}", ex.Message);
				// Marks the list unsaved again so the text that failed is not treated as written.
				lock (_lock) { _dirty = true; } // a later tick runs the write again
			}
		}
	}

	private void LoadItems()
	{
		try
		{
			// Falls back to the ".new" file: a save can stop after the old file is deleted and
			// before the move, leaving only the temporary file with the full new list.
			string path = File.Exists(_filePath) ? _filePath : _filePath + ".new";
			if (!File.Exists(path)) return;

			using (var r = new StreamReader(path, Encoding.UTF8))
			{
				string line;
				// Stops at MaxItems even if the file holds more lines, so the list never exceeds
				// the 20 rows the page has.
				while ((line = r.ReadLine()) != null && _items.Count < MaxItems)
				{
					// Lines shorter than three characters or without a tab in the second place are
					// skipped; an item with an empty name is never stored, so it is never lost
					// here.
					if (line.Length > 2 && line[1] == '\t')
						_items.Add(new TodoItem(line.Substring(2), line[0] == '1'));
				}
			}
			_log.Info("Restored {0} items", _items.Count);
		}
		catch (Exception ex)
		{
			_log.Error("Reading the saved list FAILED: {0}", ex.Message);
		}
	}

	// ---------------------------------------------------------------------
	// Names. Names are not escaped, so line breaks and tabs become ordinary spaces before they are stored.
	// ---------------------------------------------------------------------

	private static string CleanName(string name)
	{
		return (name ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
	}

	private static bool SameName(string a, string b)
	{
		// Only the argument is cleaned; stored names were cleaned when added. The comparison
		// ignores case, so "milk" matches "Milk".
		return string.Equals(a, CleanName(b), StringComparison.OrdinalIgnoreCase);
	}

	private static Dictionary<string, DriverEntityParameterDefinition> TextParameter()
	{
		return new Dictionary<string, DriverEntityParameterDefinition>
		{
			{ "value", new DriverEntityParameterDefinition(
				new DriverEntityLocalizedString("Item"), null,
				new DriverEntityTypeDefinition(DriverEntityValueType.String)) }
		};
	}

	private static string ItemArg(IDictionary<string, DriverEntityValue> args)
	{
		DriverEntityValue v;
		// A missing argument becomes an empty name: the add does nothing and tick or remove finds
		// no match.
		return (args == null || !args.TryGetValue("value", out v)) ? "" : RuntimeUi.TextArg(v);
	}

	private class TodoItem
	{
		public TodoItem(string name, bool done) { Name = name; Done = done; }
		public string Name { get; private set; }
		public bool Done { get; set; }
	}

	/// <summary>
	/// The page's online and ready indicators, always on.
	/// </summary>
	private sealed class OnlineMembers
	{
		public OnlineMembers()
		{
			IsOnline = true;
			IsReady = true;
		}

		[EntityProperty(Id = "onlineIndicator:isOnline", Type = DriverEntityValueType.Boolean)]
		public bool IsOnline { get; private set; }

		[EntityProperty(Id = "readyIndicator:isReady", Type = DriverEntityValueType.Boolean)]
		public bool IsReady { get; private set; }
	}
}
