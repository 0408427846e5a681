using System;

namespace EvvoNia.Savage.Core
{
    /// <summary>
    /// Protocolo TCP/IP do controlador multiroom. Quadros binários com início 0x02,
    /// seguido do comprimento e do comando.
    /// </summary>
    public static class SavageProtocol
    {
        /// <summary>Todo quadro começa com este byte.</summary>
        public const byte Stx = 0x02;

        /// <summary>Porta TCP do controlador multiroom.</summary>
        public const int DefaultPort = 5030;

        public const int MaxZones = 6;

        public const int MaxInputs = 6;

        /// <summary>Gap padrão após um comando.</summary>
        public const int DefaultDelayMs = 150;

        /// <summary>Gap após ligar o dispositivo — ele demora a estabilizar.</summary>
        public const int PowerOnDelayMs = 8000;

        // Faixas de volume (0–100) e de EQ (-50..+50).
        public const int MinVolume = 0;
        public const int MaxVolume = 100;
        public const int MinEq = -50;
        public const int MaxEq = 50;

        /// <summary>Leitura geral: versão + ligado/desligado.</summary>
        public const byte RespReadGeneral = 0x80;

        /// <summary>Status não solicitado da geral.</summary>
        public const byte StatusGeneral = 0xC1;

        /// <summary>Leitura de zona.</summary>
        public const byte RespReadZone = 0x85;

        /// <summary>Resposta ao set de zona.</summary>
        public const byte RespWriteZone = 0x86;

        /// <summary>Status não solicitado da zona.</summary>
        public const byte StatusZone = 0xC6;

        /// <summary>Volume e mute de todas as zonas num quadro só (2 bytes por zona a partir do byte 3).</summary>
        public const byte RespAllVolumes = 0x90;

        /// <summary>Confirmação do set de volume; o próximo status da zona é ignorado.</summary>
        public const byte RespWriteVolume = 0x92;

        /// <summary>Quantidade de entradas (byte 3) e de zonas (byte 4) do modelo.</summary>
        public const byte RespZoneInfo = 0x98;

        // ---------- construção: leitura e alimentação ----------

        /// <summary>Geral: liga/desliga + versão.</summary>
        public static SavageCommand ReadGeneral()
        {
            // LEN counts the whole frame, STX and LEN included. This 3-byte frame carries 0x03,
            // and ReadZone's 4-byte frame carries 0x04.
            return new SavageCommand("Le Geral", new byte[] { Stx, 0x03, 0x00 }, DefaultDelayMs);
        }

        /// <summary>Liga o dispositivo; o gap longo dá tempo de ele estabilizar.</summary>
        public static SavageCommand PowerOn()
        {
            // WriteLoopAsync matches this 8000 to apply the configurable PowerOnDelayMs gap after
            // sending.
            return new SavageCommand("Liga dispositivo", new byte[] { Stx, 0x04, 0x01, 0x01 }, PowerOnDelayMs);
        }

        /// <summary>Desliga o dispositivo.</summary>
        public static SavageCommand PowerOff()
        {
            return new SavageCommand("Desliga dispositivo", new byte[] { Stx, 0x04, 0x01, 0x00 }, DefaultDelayMs);
        }

        /// <summary>Quantidade de zonas e entradas do modelo.</summary>
        public static SavageCommand ReadZoneInfo()
        {
            return new SavageCommand("Le Info Zonas", new byte[] { Stx, 0x03, 0x18 }, DefaultDelayMs);
        }

        /// <summary>Status de uma zona: volume, mute, tons, entrada, erro.</summary>
        public static SavageCommand ReadZone(int zone)
        {
            // ZoneByte throws outside 1..MaxZones, so callers validate the zone before building.
            return new SavageCommand("Le Zona " + zone, new byte[] { Stx, 0x04, 0x05, ZoneByte(zone) }, DefaultDelayMs);
        }

        // ---------- construção: ações de zona ----------

        public static SavageCommand ZoneMute(int zone, bool mute)
        {
            return new SavageCommand(
                (mute ? "Mute ON zona " : "Mute OFF zona ") + zone,
                new byte[] { Stx, 0x05, 0x17, ZoneByte(zone), mute ? (byte)0x01 : (byte)0x00 },
                DefaultDelayMs);
        }

        /// <summary>Volume absoluto 0–100, enviado no mesmo byte.</summary>
        public static SavageCommand SetVolume(int zone, int level)
        {
            // Clamped again, so any int fits in the one byte.
            return new SavageCommand(
                "Volume zona " + zone,
                new byte[] { Stx, 0x05, 0x12, ZoneByte(zone), (byte)Clamp(level, MinVolume, MaxVolume) },
                DefaultDelayMs);
        }

        /// <summary>Passo ±1 no volume: 130 sobe, 129 desce.</summary>
        public static SavageCommand PulseVolume(int zone, bool up)
        {
            // Uses the same command byte as SetVolume. Values 130 and 129 lie above MaxVolume, so
            // they cannot collide with an absolute level.
            return new SavageCommand(
                (up ? "Volume+ zona " : "Volume- zona ") + zone,
                new byte[] { Stx, 0x05, 0x12, ZoneByte(zone), (byte)(up ? 130 : 129) },
                DefaultDelayMs);
        }

        /// <summary>Entrada 1..6, enviada como 0..5.</summary>
        public static SavageCommand SetInput(int zone, int input)
        {
            // Input 1 is sent as 0 and 6 as 5. Out-of-range inputs are clamped first.
            return new SavageCommand(
                "Entrada zona " + zone,
                new byte[] { Stx, 0x05, 0x16, ZoneByte(zone), (byte)(Clamp(input, 1, MaxInputs) - 1) },
                DefaultDelayMs);
        }

        public static SavageCommand SetBass(int zone, int level)
        {
            return Eq("Graves", 0x13, zone, level);
        }

        public static SavageCommand SetMid(int zone, int level)
        {
            return Eq("Medios", 0x14, zone, level);
        }

        public static SavageCommand SetTreble(int zone, int level)
        {
            return Eq("Agudos", 0x15, zone, level);
        }

        /// <summary>
        /// One builder for all three bands. Only the command byte tells bass, mid and treble apart.
        /// </summary>
        private static SavageCommand Eq(string name, byte cmd, int zone, int level)
        {
            return new SavageCommand(
                name + " zona " + zone,
                new byte[] { Stx, 0x05, cmd, ZoneByte(zone), EqToByte(level) },
                DefaultDelayMs);
        }

        /// <summary>
        /// Valores entre -50 e 50 viram byte em complemento de dois — negativo ganha 256,
        /// positivo fica igual.
        /// </summary>
        public static byte EqToByte(int level)
        {
            level = Clamp(level, MinEq, MaxEq);
            // -50 gives 206, -1 gives 255, 50 stays 50.
            return (byte)(level < 0 ? level + 256 : level);
        }

        /// <summary>Inverso de <see cref="EqToByte"/> para ler de volta: byte → -50..50.</summary>
        public static int ByteToEq(byte value)
        {
            // Not clamped. 206 gives -50, but a byte such as 200 gives -56, outside the EQ range.
            return value > 127 ? value - 256 : value;
        }

        public static int Clamp(int value, int min, int max)
        {
            // If min is greater than max, the result is min.
            return Math.Max(min, Math.Min(max, value));
        }

        private static byte ZoneByte(int zone)
        {
            if (zone < 1 || zone > MaxZones)
            {
                throw new ArgumentOutOfRangeException("zone", zone, "Zona 1-6.");
            }

            return (byte)zone;
        }

        /// <summary>Hex separado por espaços para log.</summary>
        public static string Hex(byte[] bytes)
        {
            // Null gives an empty string. {0x02, 0x03, 0x00} gives "02 03 00".
            return bytes == null ? string.Empty : BitConverter.ToString(bytes).Replace('-', ' ');
        }
    }
}
