using System;
using System.Globalization;

namespace EvvoNia.Savage.Core
{
  // Platform-independent string table for the driver's labels and display
  // formats, in Portuguese or English.
  //
  // "Off" and "Offline" are deliberately two distinct strings: "Off" is a
  // zone that is powered down, while "Offline" means no usable answer was
  // obtained for the status query at all.
  public sealed class Strings
  {
    private readonly bool _pt;

    /// <summary>
    /// The constructor is private, so Portuguese and English are the only instances and can be
    /// compared by reference.
    /// </summary>
    private Strings(bool portuguese)
    {
      _pt = portuguese;
    }

    public bool IsPortuguese
    {
      get { return _pt; }
    }

    public static readonly Strings Portuguese = new Strings(true);
    public static readonly Strings English = new Strings(false);

    /// <summary>
    /// Only a value starting with "en" in any case picks English, so "en-US" and "EN" do. Null,
    /// empty and every other code fall back to Portuguese.
    /// </summary>
    public static Strings For(string language)
    {
      return language != null &&
             language.StartsWith("en", StringComparison.OrdinalIgnoreCase)
               ? English : Portuguese;
    }

    // ---- labels -------------------------------------------------------------
    //
    // id -> { Portuguese, English }; the ids are the lbl* constants.
    public string Label(string id)
    {
      // The case strings must equal the values of the Constants.lbl* ids in LabelIds. An id with
      // no case comes back unchanged.
      switch (id)
      {
        case "lblPlatformTitle": return "Savage Multiroom";
        case "lblStatus":        return "Status";
        case "lblConnection":    return _pt ? "Conexão" : "Connection";
        case "lblReconnect":     return _pt ? "Reconectar" : "Reconnect";
        case "lblMultiroom":     return "Multiroom";
        case "lblPowerOn":       return _pt ? "Ligar" : "Power on";
        case "lblPowerOff":      return _pt ? "Desligar" : "Power off";
        case "lblAllZonesOff":   return _pt ? "Todas as zonas" : "All zones";
        case "lblOff":           return _pt ? "Desligar" : "Turn off";
        case "lblZones":         return _pt ? "Zonas" : "Zones";
        case "lblRefresh":       return _pt ? "Atualizar" : "Refresh";
        case "lblLicense":       return _pt ? "Licença" : "License";
        case "lblCheckLicense":  return _pt ? "Verificar" : "Check";
        case "lblVolume":        return "Volume";
        case "lblInput":         return _pt ? "Entrada" : "Input";
        case "lblBass":          return _pt ? "Graves" : "Bass";
        case "lblMid":           return _pt ? "Médios" : "Mid";
        case "lblTreble":        return _pt ? "Agudos" : "Treble";
        case "lblVolumeDown":    return "Vol -";
        case "lblVolumeUp":      return "Vol +";
        case "lblEqualizer":     return _pt ? "Equalização" : "Equalizer";

        default:                 return id;   // never translate a missing id
      }
    }

    // Every label id above. Keep in step if a label is added.
    public static readonly string[] LabelIds = new[]
    {
      Constants.lblPlatformTitle,
      Constants.lblStatus,
      Constants.lblConnection,
      Constants.lblReconnect,
      Constants.lblMultiroom,
      Constants.lblPowerOn,
      Constants.lblPowerOff,
      Constants.lblAllZonesOff,
      Constants.lblOff,
      Constants.lblZones,
      Constants.lblRefresh,
      Constants.lblLicense,
      Constants.lblCheckLicense,
      Constants.lblVolume,
      Constants.lblInput,
      Constants.lblBass,
      Constants.lblMid,
      Constants.lblTreble,
      Constants.lblVolumeDown,
      Constants.lblVolumeUp,
      Constants.lblEqualizer,
    };

    // ---- display formats ----------------------------------------------------

    public string NotConfigured
    {
      get { return _pt ? "Informe o IP do multiroom" : "Enter the multiroom IP"; }
    }

    // 'connecting'
    public string Connecting
    {
      get { return _pt ? "Conectando..." : "Connecting..."; }
    }

    // 'online'
    public string Connected
    {
      get { return _pt ? "Conectado" : "Connected"; }
    }

    // 'disconnected' with no parenthetical
    public string Disconnected
    {
      get { return _pt ? "Desconectado" : "Disconnected"; }
    }

    // 'blocked' suffix
    public string CommandsBlocked
    {
      get { return _pt ? "comandos bloqueados (licença)" : "commands blocked (license)"; }
    }

    // 'disconnected' with a countdown to the next retry.
    public string RetryIn(int seconds)
    {
      return _pt
        ? "Desconectado - nova tentativa em " + seconds.ToString() + " s"
        : "Disconnected - retrying in " + seconds.ToString() + " s";
    }

    // Firmware plus the last known ON/OFF state.
    public string DeviceInfo(string firmware, bool? powerOn)
    {
      // A null powerOn leaves the state empty, so only the firmware part is shown.
      string state = powerOn == null ? string.Empty : (powerOn == true
        ? (_pt ? "Ligado" : "On")
        : (_pt ? "Desligado" : "Off"));

      string fw = string.IsNullOrEmpty(firmware) ? string.Empty
                  : ("Firmware " + firmware);

      // (null, true) gives "On"; ("1.2", false) gives "Off - Firmware 1.2"; with neither part the
      // result is an empty string.
      if (state.Length == 0) return fw;
      if (fw.Length == 0) return state;

      return state + " - " + fw;
    }

    // Zone and input counts. No zones yet shows the "detecting" placeholder.
    public string ZonesSummary(int zones, int inputs)
    {
      // Zero or negative zones return the placeholder whatever the input count is.
      if (zones <= 0)
        return _pt ? "Detectando zonas..." : "Detecting zones...";

      string z = zones.ToString() + (_pt ? " zonas" : " zones");
      // 4 zones with 6 inputs gives "4 zones / 6 inputs"; with 0 inputs the suffix is dropped,
      // giving "4 zones".
      if (inputs <= 0)
        return z;

      return z + (_pt ? " / " + inputs.ToString() + " entradas"
                      : " / " + inputs.ToString() + " inputs");
    }

    // 'zoneButtonName' - a zone the device answered for but did not name.
    public string ZoneName(int zone)
    {
      return (_pt ? "Zona " : "Zone ") + zone.ToString();
    }

    // 'off' - a powered-down zone.
    public string Off
    {
      get { return _pt ? "Desligada" : "Off"; }
    }

    // 'offline' - see the class comment.
    public string Offline
    {
      // This is the same text in both languages.
      get { return "Offline"; }
    }

    // '0'..'100' -> '75%'.
    public string Percent(int level)
    {
      // The value is printed as given in invariant culture, so 150 gives "150%".
      return level.ToString(CultureInfo.InvariantCulture) + "%";
    }

    // '5' -> 'Linha zona 1'. Names further inputs by index.
    public string DefaultInputName(int input)
    {
      // Only inputs 5 and 6 have fixed names. Any other number, such as 3, gives "Input 3".
      if (input == 5) return _pt ? "Linha zona 1" : "Zone 1 line in";
      if (input == 6) return _pt ? "Linha zona 2" : "Zone 2 line in";

      return (_pt ? "Entrada " : "Input ") + input.ToString();
    }
  }
}
