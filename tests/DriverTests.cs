using System;
using System.Collections.Generic;
using System.IO;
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
    public readonly string Id;
    public readonly DriverController Controller;

    public Driver(string id = null, string dataDirectory = null)
    {
        Id = id ?? "test-" + Guid.NewGuid().ToString("N");
        Controller = new EntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs
        {
            DriverId = Id,
            DriverDataDirectoryPath = dataDirectory ?? AppContext.BaseDirectory
        });
    }

    public string FilePath => "/nvram/ToDoList_" + Id + "_Items.txt";

    public object Get(string propertyId) => Controller.GetPropertyValue(propertyId).Value.GetValue<object>();

    public void Do(string commandId, string value = null) => Controller.ExecuteCommand(commandId,
        value == null ? new Dictionary<string, DriverEntityValue>() : new() { ["value"] = new DriverEntityValue(value) });

    public void Dispose()
    {
        Controller.Dispose();
        File.Delete(FilePath);
        File.Delete(FilePath + ".new");
    }
}

public class DriverTests
{
    [Fact]
    public void LoadShowsTheFirstStateAndTakesAProgramAction()
    {
        using var driver = new Driver();
        Assert.Equal("Nothing to do", driver.Get("status"));
        Assert.Equal("icCheckmarkRound", driver.Get("tileIcon"));
        Assert.Equal(true, driver.Get("onlineIndicator:isOnline"));

        driver.Do("addItem", "Milk");
        Assert.Equal("Milk", driver.Get("item1Label"));
        Assert.Equal(true, driver.Get("item1Visible"));
        Assert.Equal("1 to do", driver.Get("status"));
    }
}
