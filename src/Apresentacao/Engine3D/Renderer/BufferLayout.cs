using System;
using System.Collections.Generic;
using Silk.NET.OpenGLES;
using Stride = System.UInt32;

namespace Solribex.Apresentacao.Engine3D.Renderer;

public class BufferLayout
{
    private List<LayoutElement> elements;
    private Stride stride;

    #region Construtores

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

        // Offsets and stride are computed once, at construction.
        CalculateOffsetsAndStride();
    }
    #endregion

    public IEnumerable<LayoutElement> Elements()
    {
        for (int i = 0; i < elements.Count; i++)
        {
            yield return elements[i];
        }
    }

    /// <summary>
    /// Retorna o tamanho do objeto em bytes (NÃO EM ponteiro)
    /// </summary>
    /// <returns></returns>
    public Stride GetStride()
    {
        return stride;
    }

    /// <summary>
    /// Calcula os offsets e o tamanho de cada vértice da geometria
    /// </summary>
    private void CalculateOffsetsAndStride()
    {
        uint offset = 0;
        stride = 0;

        foreach (var element in elements)
        {
            // Elements are packed in order with no padding. For example, sizes 12 and 8 give
            // offsets 0 and 12 and a stride of 20.
            element.Offset = offset;
            offset += element.Size;
            stride += element.Size;
        }
    }
}
