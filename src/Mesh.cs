namespace LunarSaver
{
    // One mesh: vertex array, vertex and index buffers, vertex count and scale.
    class Mesh { public uint Vao, Vbo, Ibo; public int Verts; public float Norm; }
}
