/*
 * Builds the driver's controller by loading implementation resources for this assembly, creating
 * the to-do list entity from them, and wrapping that entity and its configuration controller in a
 * dispatching device controller.
 */
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace GalmeVia.UITiles.ToDoList
{
    public sealed class EntryPoint : DriverAssemblyEntryPoint
    {
        public override DriverController CreateDriverControllerInstance(
            DriverControllerCreationArgs args)
        {
            var resources = DriverImplementationResources.FromCreationArgs(args, typeof(EntryPoint));
            var entity = new ToDoListEntity(args, resources);
            return new DispatchingDeviceController(
                new ConfigurableDriverEntity(entity.ControllerId, entity, entity.ConfigurationController),
                args,
                null);
        }
    }
}
