// Stands in for the control system, which is not rebuilt here: loads the driver through EntryPoint,
// passes the commands, page input and configuration typed on standard input, and prints what the
// driver pushes. The driver's log lines reach the console through the SDK stand-in's logger.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using GalmeVia.UITiles.ToDoList;

var controller = new EntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs
{
    DriverId = args.Length > 0 ? args[0] : "",
    DriverDataDirectoryPath = AppContext.BaseDirectory
});
controller.PropertiesChanged += batch =>
{
    foreach (var change in batch) Print(change.Key, change.Value);
};

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    string id = words.Length > 1 ? words[1] : "";
    string text = words.Length > 2 ? words[2] : null;
    switch (words.Length > 0 ? words[0] : "")
    {
        case "do":
            Run(id, text == null ? new() : new() { ["value"] = new DriverEntityValue(text) });
            break;
        case "page":
            Run("extension:doCommand", new() { ["command"] = new DriverEntityValue(id) });
            break;
        case "set":
            Run("extension:setPropertyValue", new() { ["propertyName"] = new DriverEntityValue(id), ["value"] = Value(text) });
            break;
        case "config":
            controller.ApplyConfiguration(null, new Dictionary<string, DriverEntityValue?> { [id] = Value(text) });
            break;
        case "get":
            DriverEntityValue? value = controller.GetPropertyValue(id);
            if (value.HasValue) Print(id, value.Value);
            else Console.WriteLine("no property " + id);
            break;
        default:
            Console.WriteLine("usage: do <commandId> [text] | page <commandId> | set <propertyId> <text> | config <Name> <text> | get <propertyId> | quit");
            break;
    }
}
// Disposing saves a change made inside the driver's 250 ms save window.
controller.Dispose();

void Run(string commandId, Dictionary<string, DriverEntityValue> arguments)
{
    if (!controller.ExecuteCommand(commandId, arguments)) Console.WriteLine("unknown command " + commandId);
}

// "true" and "false" are sent as bools, anything else as text.
static DriverEntityValue Value(string text) =>
    text == "true" || text == "false" ? new DriverEntityValue(text == "true") : new DriverEntityValue(text ?? "");

static void Print(string id, DriverEntityValue value) => Console.WriteLine(id + " = " + value.GetValue<object>());
