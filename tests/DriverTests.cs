/*
 * Exercises the to-do list driver end to end through the same DriverController the host uses. The
 * Driver helper creates an instance through EntryPoint and appends every reported property change
 * to Changes. It wraps the four ways in: program commands (Do), page buttons (Page), page inputs
 * (Set) and configuration items (Config). Tests read the results back as property values, the
 * change sequence, the saved list under /nvram or the captured console log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using GalmeVia.UITiles.ToDoList;
using Xunit;

namespace ToDoList.Tests;

/// <summary>
/// Loads the driver as the host does and talks to it only through the controller; removes its /nvram files.
/// </summary>
public sealed class Driver : IDisposable
{
    /// <summary>
    /// Also names the saved list file through PathOf, so a second Driver given the same id reopens
    /// the same list.
    /// </summary>
    public readonly string Id;
    public readonly DriverController Controller;
    /// <summary>The property changes the controller reported, in order.</summary>
    public readonly List<KeyValuePair<string, object>> Changes = new();

    public Driver(string id = null, string dataDirectory = null)
    {
        Id = id ?? NewId();
        Controller = new EntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs
        {
            DriverId = Id,
            DriverDataDirectoryPath = dataDirectory ?? AppContext.BaseDirectory
        });
        Controller.PropertiesChanged += batch =>
        {
            // Values are unwrapped to plain string or bool objects so asserts compare them
            // directly; the lock matters because the configuration test reports changes from a
            // second thread.
            lock (Changes) Changes.AddRange(batch.Select(c => new KeyValuePair<string, object>(c.Key, c.Value.GetValue<object>())));
        };
    }

    /// <summary>
    /// A fresh 32-digit hex id per Driver keeps tests from sharing a saved list.
    /// </summary>
    public static string NewId() => "test-" + Guid.NewGuid().ToString("N");

    public static string PathOf(string id) => "/nvram/ToDoList_" + id + "_Items.txt";

    public string FilePath => PathOf(Id);

    /// <summary>
    /// Nullable.Value throws when the property id is unknown, so a misspelt id fails the test
    /// instead of reading null.
    /// </summary>
    public object Get(string propertyId) => Controller.GetPropertyValue(propertyId).Value.GetValue<object>();

    /// <summary>
    /// The labels of the visible rows among rows 1 to 20, in row order; a hidden row, such as the
    /// blanked last row after a removal, is left out.
    /// </summary>
    public string[] Labels => Enumerable.Range(1, 20).Where(i => (bool)Get("item" + i + "Visible"))
        .Select(i => (string)Get("item" + i + "Label")).ToArray();

    /// <summary>
    /// Without a value the command gets an empty dictionary, as removeCompleted needs; the bool
    /// ExecuteCommand returns is dropped, so an unknown command id goes unnoticed.
    /// </summary>
    public void Do(string commandId, string value = null) => Controller.ExecuteCommand(commandId,
        value == null ? new Dictionary<string, DriverEntityValue>() : new() { ["value"] = new DriverEntityValue(value) });

    public void Page(string commandId) =>
        Controller.ExecuteCommand("extension:doCommand", new Dictionary<string, DriverEntityValue> { ["command"] = new DriverEntityValue(commandId) });

    public void Set(string propertyId, DriverEntityValue value) => Controller.ExecuteCommand("extension:setPropertyValue",
        new Dictionary<string, DriverEntityValue> { ["propertyName"] = new DriverEntityValue(propertyId), ["value"] = value });

    /// <summary>
    /// name is the configuration item's name, such as MainPageTitle, not the property id it sets
    /// (mainPageTitle); one item per call, with no step id.
    /// </summary>
    public void Config(string name, DriverEntityValue value) =>
        Controller.ApplyConfiguration(null, new Dictionary<string, DriverEntityValue?> { [name] = value });

    public void Dispose()
    {
        // The controller is disposed first, so a save it still makes is deleted too; the .new file
        // goes as well because loading falls back to it when the main file is absent.
        Controller.Dispose();
        File.Delete(FilePath);
        File.Delete(FilePath + ".new");
    }
}

public class DriverTests
{
    /// <summary>
    /// Read from the directory the driver loads it from by default, so extension:uiDefinition can
    /// be compared with the shipped text exactly.
    /// </summary>
    private static readonly string ShippedXml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "UiDefinition.xml"));

    /// <summary>What the driver logs to the console while the action runs.</summary>
    private static string Logged(Action action)
    {
        var before = Console.Out;
        var log = new StringWriter();
        // Swapped because the driver's log is written to the console; finally restores it even
        // when the action throws.
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(before); }
        return log.ToString();
    }

    // One test a job.

    [Fact]
    public void LoadShowsTheFirstStateAndTakesAProgramAction()
    {
        using var driver = new Driver();
        Assert.Equal("Nothing to do", driver.Get("status"));
        Assert.Equal("icCheckmarkRound", driver.Get("tileIcon"));
        Assert.Equal(true, driver.Get("onlineIndicator:isOnline"));
        Assert.Equal(ShippedXml, driver.Get("extension:uiDefinition"));

        driver.Do("addItem", "Milk");
        Assert.Equal("Milk", driver.Get("item1Label"));
        Assert.Equal(true, driver.Get("item1Visible"));
        Assert.Equal("1 to do", driver.Get("status"));
    }

    [Fact]
    public void AddItemFillsTheNextRows()
    {
        using var driver = new Driver();
        driver.Do("addItem", "Milk");
        driver.Do("addItem", "Bread");
        Assert.Equal(new[] { "Milk", "Bread" }, driver.Labels);
        Assert.Equal("2 to do", driver.Get("status"));
        Assert.Equal("icList", driver.Get("tileIcon"));
    }

    [Fact]
    public void AddFromThePageAddsTheTypedTextAndClearsTheBox()
    {
        using var driver = new Driver();
        driver.Set("newItem", new DriverEntityValue("Eggs"));
        driver.Page("addFromPage");
        Assert.Equal(new[] { "Eggs" }, driver.Labels);
        // Adding from the page clears the typed text, and that clearing is the last change
        // reported.
        Assert.Equal(new KeyValuePair<string, object>("newItem", ""), driver.Changes.Last());
    }

    [Fact]
    public void TickOffMarksTheItemDone()
    {
        using var driver = new Driver();
        driver.Do("addItem", "Milk");
        driver.Do("addItem", "Bread");
        // Lower-case milk still ticks Milk, so names match regardless of case; the status then
        // counts only the undone item.
        driver.Do("tickOff", "milk");
        Assert.Equal(true, driver.Get("item1Done"));
        Assert.Equal(false, driver.Get("item2Done"));
        Assert.Equal(true, driver.Get("canRemoveCompleted"));
        Assert.Equal("1 to do", driver.Get("status"));
    }

    [Fact]
    public void RowCheckBoxTicksAndUnticksTheStoredItem()
    {
        using var driver = new Driver();
        driver.Do("addItem", "Milk");
        driver.Set("item1Done", new DriverEntityValue(true));
        Assert.Equal(true, driver.Get("item1Done"));
        Assert.Equal("Nothing to do", driver.Get("status"));
        driver.Set("item1Done", new DriverEntityValue(false));
        Assert.Equal(false, driver.Get("item1Done"));
        Assert.Equal("1 to do", driver.Get("status"));
    }

    [Fact]
    public void RemoveItemMovesTheRowsBelowUpAndBlanksTheLast()
    {
        using var driver = new Driver();
        foreach (var name in new[] { "Milk", "Bread", "Eggs" }) driver.Do("addItem", name);
        driver.Do("removeItem", "Milk");
        // Removing row 1 moves Bread and Eggs up to rows 1 and 2; row 3 is hidden and its label
        // blanked.
        Assert.Equal(new[] { "Bread", "Eggs" }, driver.Labels);
        Assert.Equal(false, driver.Get("item3Visible"));
        Assert.Equal("", driver.Get("item3Label"));
    }

    [Fact]
    public void RemoveCompletedRemovesOnlyDoneItems()
    {
        using var driver = new Driver();
        foreach (var name in new[] { "Milk", "Bread", "Eggs" }) driver.Do("addItem", name);
        driver.Do("tickOff", "Bread");
        driver.Do("removeCompleted");
        Assert.Equal(new[] { "Milk", "Eggs" }, driver.Labels);
        Assert.Equal(false, driver.Get("canRemoveCompleted"));
    }

    [Fact]
    public void ConfigurationSetsTheTitleAndThePagesThatShowTheTile()
    {
        using var driver = new Driver();
        driver.Config("MainPageTitle", new DriverEntityValue("Shopping"));
        Assert.Equal("Shopping", driver.Get("mainPageTitle"));

        // The expected page definition is the shipped one with the two attribute values swapped,
        // so the shipped file must hold showinroompage="#true" showinhomepage="#false" in that
        // order.
        driver.Config("ShowInHome", new DriverEntityValue(true));
        driver.Config("ShowInRoom", new DriverEntityValue(false));
        var reported = (string)driver.Changes.Last(c => c.Key == "extension:uiDefinition").Value;
        Assert.Equal(ShippedXml.Replace("showinroompage=\"#true\" showinhomepage=\"#false\"",
            "showinroompage=\"#false\" showinhomepage=\"#true\""), reported);

        // A second title sent while the panel still takes the first must reach the panel last.
        string panelTitle = null;
        Thread later = null;
        // On Party the handler starts a Groceries configuration on another thread and waits up to
        // 300 ms while still inside the Party delivery. panelTitle keeps the last title delivered,
        // so it matches the final value only if Groceries is reported after that delivery returns,
        // not nested inside it; the bounded wait avoids a deadlock when the driver holds the
        // second thread until then.
        driver.Controller.PropertiesChanged += batch =>
        {
            foreach (var c in batch.Where(c => c.Key == "mainPageTitle"))
            {
                var title = (string)c.Value.GetValue<object>();
                if (title == "Party")
                {
                    later = new Thread(() => driver.Config("MainPageTitle", new DriverEntityValue("Groceries")));
                    later.Start();
                    later.Join(300);
                }
                panelTitle = title;
            }
        };
        driver.Config("MainPageTitle", new DriverEntityValue("Party"));
        later.Join();
        Assert.Equal(driver.Get("mainPageTitle"), panelTitle);
    }

    [Fact]
    public void TheListIsKeptAcrossARestart()
    {
        string id = Driver.NewId();
        var first = new Driver(id);
        first.Do("addItem", "Milk");
        first.Do("addItem", "Bread");
        first.Do("tickOff", "Bread");
        // Only the controller is disposed, which saves the list; Driver.Dispose would also delete
        // the file the second instance must load.
        first.Controller.Dispose();

        using var second = new Driver(id);
        Assert.Equal(new[] { "Milk", "Bread" }, second.Labels);
        Assert.Equal(false, second.Get("item1Done"));
        Assert.Equal(true, second.Get("item2Done"));
    }

    // The rules and error paths the jobs rest on.

    [Fact]
    public void AFullListRefusesMoreAndThePageSaysSoUntilARowIsFree()
    {
        using var driver = new Driver();
        // The 21st add is refused without error, so at most 20 rows hold items.
        for (int i = 1; i <= 21; i++) driver.Do("addItem", "Item " + i);
        Assert.Equal(Enumerable.Range(1, 20).Select(i => "Item " + i), driver.Labels);

        driver.Set("newItem", new DriverEntityValue("Eggs"));
        driver.Page("addFromPage");
        // The typed text is kept, so the later page add retries Eggs into row 20, freed once the
        // rows below moved up.
        Assert.Equal("The list is full. Remove completed items first.", driver.Get("newItemError"));

        driver.Do("removeItem", "Item 1");
        Assert.Equal("", driver.Get("newItemError"));
        driver.Page("addFromPage");
        Assert.Equal("Eggs", driver.Get("item20Label"));
    }

    [Fact]
    public void NamesAreCleanedAndEmptyNamesAddNothing()
    {
        using var driver = new Driver();
        driver.Do("addItem", "");
        driver.Do("addItem", " \t\r\n ");
        Assert.Empty(driver.Labels);
        driver.Do("addItem", "Milk\tand\r\nbread");
        // Tab, carriage return and line feed each become a space, so \r\n leaves two spaces
        // between and and bread.
        Assert.Equal(new[] { "Milk and  bread" }, driver.Labels);
    }

    [Fact]
    public void TickOffAndRemoveFindItemsByName()
    {
        using var driver = new Driver();
        driver.Do("addItem", "Milk");
        driver.Do("addItem", "Milk");
        driver.Do("tickOff", "Milk");
        driver.Do("tickOff", "Milk");
        Assert.Equal(true, driver.Get("item2Done"));

        driver.Do("removeItem", "Bread");
        Assert.Equal(new[] { "Milk", "Milk" }, driver.Labels);
    }

    [Fact]
    public void ARowCheckBoxPastTheEndChangesNothing()
    {
        using var driver = new Driver();
        driver.Do("addItem", "Milk");
        driver.Set("item2Done", new DriverEntityValue(true));
        Assert.Equal(false, driver.Get("item2Done"));
        Assert.Equal("1 to do", driver.Get("status"));
    }

    [Fact]
    public void AChangeIsSavedAfterTheDebounceAsOneLineAnItem()
    {
        using var driver = new Driver();
        driver.Do("addItem", "Milk");
        driver.Do("addItem", "Bread");
        driver.Do("tickOff", "Bread");
        string saved = null;
        // The save comes after a debounce, so the file is polled every 50 ms for up to 100 tries,
        // about 5 s; an IOException, which includes a missing file or directory, means not saved
        // yet.
        for (int i = 0; i < 100 && saved == null; i++)
        {
            Thread.Sleep(50);
            try { saved = File.ReadAllText(driver.FilePath); } catch (IOException) { }
        }
        // One line per item in row order: 0 or 1 for done, a tab, the name, and a line feed after
        // every line including the last.
        Assert.Equal("0\tMilk\n1\tBread\n", saved);
    }

    [Fact]
    public void LoadingSkipsBadLinesReadsAtMostTwentyAndFallsBackToTheNewFile()
    {
        string id = Driver.NewId();
        Directory.CreateDirectory("/nvram");
        var lines = new[] { "0", "1Milk", "0 Bread" }.Concat(Enumerable.Range(1, 25).Select(i => "1\tItem " + i));
        // Only the .new file is written, so the driver must fall back to it; the first three lines
        // lack a tab after the flag and are skipped, and of the 25 good lines only the first 20
        // load.
        File.WriteAllText(Driver.PathOf(id) + ".new", string.Join("\n", lines) + "\n");

        using var driver = new Driver(id);
        Assert.Equal(Enumerable.Range(1, 20).Select(i => "Item " + i), driver.Labels);
        Assert.Equal(true, driver.Get("item1Done"));
    }

    [Fact]
    public void ConfigurationOfTheWrongTypeIsLoggedAndChangesNothing()
    {
        using var driver = new Driver();
        string log = Logged(() => driver.Config("ShowInHome", new DriverEntityValue("yes")));
        Assert.Contains("Applying the settings FAILED", log);
        // The bool item ShowInHome given the text yes is rejected: the failure is logged and no
        // new page definition is reported or stored.
        Assert.DoesNotContain(driver.Changes, c => c.Key == "extension:uiDefinition");
        Assert.Equal(ShippedXml, driver.Get("extension:uiDefinition"));
    }

    [Fact]
    public void WithoutUiDefinitionTheDriverLoadsAndTakesTheTitle()
    {
        Driver driver = null;
        // Created inside Logged so the load-time log is captured; the none subdirectory holds no
        // UiDefinition.xml, so the property is absent.
        string log = Logged(() => driver = new Driver(dataDirectory: Path.Combine(AppContext.BaseDirectory, "none")));
        using (driver)
        {
            Assert.Contains("UiDefinition.xml not found", log);
            Assert.Null(driver.Controller.GetPropertyValue("extension:uiDefinition"));
            driver.Config("MainPageTitle", new DriverEntityValue("Shopping"));
            Assert.Equal("Shopping", driver.Get("mainPageTitle"));
        }
    }
}
