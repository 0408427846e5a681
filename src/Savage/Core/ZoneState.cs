namespace EvvoNia.Savage.Core
{
    /// <summary>Estado de uma zona lido do aparelho.</summary>
    public sealed class ZoneState
    {
        /// <summary>
        /// The zone number is fixed. Every other member is updated from frames or set locally.
        /// </summary>
        public ZoneState(int zone)
        {
            Zone = zone;
        }

        public int Zone { get; private set; }

        /// <summary>Já recebeu ao menos um quadro de status desta zona.</summary>
        public bool Known { get; set; }

        /// <summary>0–100.</summary>
        public int Volume { get; set; }

        /// <summary>Mute reportado pelo aparelho; por padrão já assume silenciada.</summary>
        public bool Muted { get; set; } = true;

        /// <summary>
        /// Signed tone levels, decoded from the status frame through ByteToEq.
        /// </summary>
        public int Treble { get; set; }

        public int Mid { get; set; }

        public int Bass { get; set; }

        /// <summary>Entrada selecionada, 1..6 (0 se desconhecida).</summary>
        public int Input { get; set; }

        /// <summary>Status bruto reportado pelo aparelho nesta zona.</summary>
        public int Status { get; set; }

        /// <summary>Zona sem falha reportada: OK ou ambos os canais em stand-by.</summary>
        public bool StatusOk { get { return Status == (int)ZoneStatus.Ok || Status == (int)ZoneStatus.BothChannelsStandBy; } }

        /// <summary>
        /// Every member is an int or a bool, so the copy does not follow later updates.
        /// </summary>
        public ZoneState Clone()
        {
            return (ZoneState)MemberwiseClone();
        }

        /// <summary>Descrição do status bruto em português ou inglês.</summary>
        public static string StatusText(int status, bool portuguese)
        {
            // Unlisted values print as hex: 9 gives "Unknown status 0x09".
            switch ((ZoneStatus)status)
            {
                case ZoneStatus.Ok:
                    return "OK";
                case ZoneStatus.ProtectionActive:
                    return portuguese ? "Proteção ativada (curto/sobrecorrente)" : "Protection active (short/overcurrent)";
                case ZoneStatus.LeftChannelStandBy:
                    return portuguese ? "Canal L em stand-by/mute" : "Left channel stand-by/mute";
                case ZoneStatus.ProtectionAndLeftStandBy:
                    return portuguese ? "Proteção + canal L em stand-by" : "Protection + left channel stand-by";
                case ZoneStatus.RightChannelStandBy:
                    return portuguese ? "Canal R em stand-by/mute" : "Right channel stand-by/mute";
                case ZoneStatus.ProtectionAndRightStandBy:
                    return portuguese ? "Proteção + canal R em stand-by" : "Protection + right channel stand-by";
                case ZoneStatus.BothChannelsStandBy:
                    return portuguese ? "Canais L e R em stand-by" : "Both channels stand-by";
                case ZoneStatus.ProtectionAndBothStandBy:
                    return portuguese ? "Proteção + canais L e R em stand-by" : "Protection + both channels stand-by";
                default:
                    return (portuguese ? "Status desconhecido 0x" : "Unknown status 0x") + status.ToString("X2");
            }
        }
    }
}
