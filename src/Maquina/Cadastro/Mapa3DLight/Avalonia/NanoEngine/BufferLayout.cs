/*
 * Describes an interleaved vertex format. Elements keep their given order, each offset is the sum
 * of the sizes before it, and the stride is their total. Sizes of 8, 8 and 4 bytes give offsets 0,
 * 8 and 16 and a stride of 20. A null argument gives an empty layout with stride 0.
 */
using System.Collections.Generic;


namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine
{
    public class BufferLayout
    {
        public BufferLayout(params LayoutElement[] values)
        {
            elements = new List<LayoutElement>();

            if (values != null)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    elements.Add(values[i]);
                }
            }

            CalculateOffsetsAndStride();
        }

        public IEnumerable<LayoutElement> Elements()
        {
            for (int i = 0; i < elements.Count; i++)
            {
                yield return elements[i];
            }
        }

        public uint GetStride()
        {
            return stride;
        }

        private void CalculateOffsetsAndStride()
        {
            uint offset = 0;
            stride = 0;

            foreach (LayoutElement element in elements)
            {
                element.Offset = offset;
                offset += element.Size;
                stride += element.Size;
            }
        }

        List<LayoutElement> elements;
        uint stride;
    }
}
