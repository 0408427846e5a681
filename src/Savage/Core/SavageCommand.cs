namespace EvvoNia.Savage.Core
{
    /// <summary>
    /// Um comando pronto para o fio, com o gap que deve ser respeitado após o envio.
    /// </summary>
    public sealed class SavageCommand
    {
        /// <summary>
        /// The controller only checks whether DelayMs reaches PowerOnDelayMs. Any other value gets
        /// the configured CommandGapMs.
        /// </summary>
        public SavageCommand(string name, byte[] bytes, int delayMs = SavageProtocol.DefaultDelayMs)
        {
            Name = name;
            Bytes = bytes;
            DelayMs = delayMs;
        }

        public string Name { get; private set; }

        public byte[] Bytes { get; private set; }

        /// <summary>Gap após o envio. Comando que liga o dispositivo usa 8 s.</summary>
        public int DelayMs { get; private set; }

        public override string ToString()
        {
            return Name + " [" + SavageProtocol.Hex(Bytes) + "]";
        }
    }
}
