/*
 * Declares only the fields of a quadtree: three IntList stores, root and limit integers, and an
 * unmanaged char buffer with its length.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;
public class Quadtree
{
    private IntList nodes;
    private IntList elts;
    private IntList enodes;

    private int rootMx;
    private int rootMy;
    private int rootSx;
    private int rootSy;
    private int maxElements;
    private int maxDepth;

    private unsafe char* temp;
    private int tempSize; //char count of temp

}
