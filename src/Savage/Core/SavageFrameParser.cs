using System.Collections.Generic;

namespace EvvoNia.Savage.Core
{
    /// <summary>
    /// Reconstrói os quadros a partir do fluxo TCP: acumula bytes e recorta pelo
    /// comprimento do cabeçalho (<c>[STX][LEN][CMD][DATA…]</c>).
    /// Ressincroniza no próximo 0x02 quando encontra um LEN inválido.
    /// </summary>
    public sealed class SavageFrameParser
    {
        /// <summary>
        /// There is no locking here. The controller calls Push and Clear only while holding its
        /// lock.
        /// </summary>
        private readonly List<byte> _buffer = new List<byte>();

        /// <summary>LEN mínimo: STX + LEN + CMD.</summary>
        public const int MinLength = 3;

        /// <summary>Maior LEN aceito.</summary>
        public const int MaxLength = 64;

        public int Buffered { get { return _buffer.Count; } }

        /// <summary>Descarta o que sobrou de uma conexão anterior.</summary>
        public void Clear()
        {
            _buffer.Clear();
        }

        /// <summary>
        /// Alimenta o parser com bytes recebidos e devolve os quadros completos.
        /// Os que ficam parciais são guardados para a próxima chamada.
        /// </summary>
        public IList<byte[]> Push(byte[] data, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                _buffer.Add(data[offset + i]);
            }

            var frames = new List<byte[]>();
            while (true)
            {
                int start = _buffer.IndexOf(SavageProtocol.Stx);

                // Descarta o que vem antes do 0x02
                if (start < 0)
                {
                    // No STX anywhere, so every buffered byte is dropped.
                    _buffer.Clear();
                    break;
                }

                if (start > 0)
                {
                    _buffer.RemoveRange(0, start);
                }

                // Waits for the LEN byte before judging the frame.
                if (_buffer.Count < 2)
                {
                    break;
                }

                int length = _buffer[1];
                // LEN covers the whole frame, so 02 04 05 01 is one 4-byte frame. The minimum of 3
                // guarantees the command byte that HandleFrame reads at index 2.
                if (length < MinLength || length > MaxLength)
                {
                    // LEN inválido: ressincroniza no próximo 0x02
                    _buffer.RemoveAt(0);
                    continue;
                }

                // A partial frame stays buffered for the next Push.
                if (_buffer.Count < length)
                {
                    break;
                }

                frames.Add(_buffer.GetRange(0, length).ToArray());
                _buffer.RemoveRange(0, length);
            }

            return frames;
        }
    }
}
