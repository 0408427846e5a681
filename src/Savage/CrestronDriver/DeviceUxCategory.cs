/*
 * Declares the categories a driver can report as its device type, exposed to the Crestron SDK
 * entity model through the EntityDataType attribute under a fixed id.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace EvvoNia.Savage.CrestronDriver
{
  // The device-type icon.
  [EntityDataType(Id = "crestron:DeviceUxCategory")]
  public enum DeviceUxCategory
  {
    /// <summary>
    /// Other is the first member, so it has the value zero and is what an unset field of this enum
    /// holds; members have no explicit values, so inserting or reordering one renumbers every
    /// member after it.
    /// </summary>
    Other,
    Amplifier,
    Appliance,
    Area,
    AudioMixer,
    AudioProcessor,
    AvReceiver,
    AvSwitcher,
    AudioSwitcher,
    BlurayPlayer,
    CableBox,
    Camera,
    Display,
    Fan,
    Fireplace,
    GameConsole,
    GarageDoor,
    Group,
    Hvac,
    Intercom,
    IrrigationSystem,
    Light,
    Lock,
    NetworkRouter,
    NetworkSwitch,
    Outlet,
    Platform,
    Pool,
    PoolController,
    PowerController,
    Printer,
    Projector,
    ProjectorLift,
    ProjectorScreen,
    Room,
    Scene,
    SecuritySystem,
    Sensor,
    Shade,
    SignagePlayer,
    Spa,
    Streamer,
    Switch,
    Thermostat,
    Tuner,
    Tv,
    Ventilation,
    VideoPlayer,
    VideoProcessor,
    VideoWallProcessor,
    VideoWallScreen,
    VirtualDevice,
    VoiceAssistant,
    VolumeControl,
    Weather,
    Whiteboard,
    Window,
    WirelessAccessPoint
  }
}
