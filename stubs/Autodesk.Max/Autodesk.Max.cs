// Stand-in for the 3ds Max .NET API (Autodesk.Max.dll), which only exists inside 3ds Max.
// It holds only the members GeoRasterizer calls, over an in-memory scene: Scene.Add puts nodes
// under RootNode as the host would, each with a handle, a transform and an optional mesh whose
// vertices and faces sit in native memory laid out as GeoRasterizer reads them. A node may hold a
// primitive instead, whose ConvertToType hands out a mesh copy that the caller must DeleteMe;
// Scene.Copies counts those not yet deleted. No rendering or other logic of 3ds Max.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Autodesk.Max
{
    public interface IClass_ID { }
    public interface IPoint3 { float X { get; } float Y { get; } float Z { get; } IntPtr NativePointer { get; } }
    public interface IMatrix3 { IPoint3 GetRow(int i); }
    public interface IFace { uint GetVert(int i); ushort MatID { get; } IntPtr NativePointer { get; } }
    public interface IMesh
    {
        int NumVerts { get; }
        int NumFaces { get; }
        IPoint3 GetVertPtr(int i);
        IFace GetFacePtr(int i);
        IFace GetFace(int i);
        IPoint3 GetVert(int i);
    }
    public interface IObject
    {
        int CanConvertToType(IClass_ID id);
        IObject ConvertToType(int time, IClass_ID id);
        IntPtr NativePointer { get; }
        void DeleteMe();
    }
    public interface ITriObject : IObject { IMesh Mesh { get; } }
    public interface IObjectState { IObject Obj { get; } }
    public interface IINode
    {
        uint Handle { get; }
        int NumberOfChildren { get; }
        IINode GetChildNode(int i);
        IObjectState EvalWorldState(int time, bool evalHidden);
        IMatrix3 GetObjTMAfterWSM(int time, object valid);
    }
    public interface IInterface14 { int Time { get; } IINode RootNode { get; } }
    public interface IGlobal { IInterface14 COREInterface14 { get; } IClass_ID TriObjectClassID { get; } }

    public static class GlobalInterface
    {
        public static IGlobal Instance { get; } = new Global();
    }

    /// <summary>The host's side: the in-memory scene that GlobalInterface exposes.</summary>
    public static class Scene
    {
        internal static readonly Node Root = new Node(0, null, null);

        /// <summary>Adds a node under the root. tm: 12 floats, rows 0..3 (x, y, z axes and
        /// position); verts: x,y,z triples; tris: index triples; matIds: one zero-based material
        /// id per triangle. A null verts gives a node without a mesh; primitive makes it a primitive
        /// that converts to a copy of that mesh.</summary>
        public static void Add(uint handle, float[] tm, float[] verts, int[] tris, int[] matIds, bool primitive = false)
        {
            lock (Root) Root.Children.Add(new Node(handle, tm, verts == null ? null : new MeshObject(verts, tris, matIds, primitive)));
        }

        /// <summary>Mesh copies made by ConvertToType and not yet deleted (DeleteMe counts down).</summary>
        public static int Copies;

        public static void Clear() { lock (Root) Root.Children.Clear(); }
    }

    sealed class ClassId : IClass_ID { }

    sealed class Global : IGlobal, IInterface14
    {
        readonly ClassId tri = new ClassId();
        public IInterface14 COREInterface14 { get { return this; } }
        public IClass_ID TriObjectClassID { get { return tri; } }
        public int Time { get { return 0; } }
        public IINode RootNode { get { return Scene.Root; } }
    }

    sealed class Point3 : IPoint3
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public IntPtr NativePointer { get; set; }
    }

    sealed class Matrix3 : IMatrix3
    {
        readonly float[] m;
        public Matrix3(float[] m) { this.m = m; }
        public IPoint3 GetRow(int i) { return new Point3 { X = m[i * 3], Y = m[i * 3 + 1], Z = m[i * 3 + 2] }; }
    }

    sealed class Face : IFace
    {
        public int[] Raw;   // the five native ints of this face
        public IntPtr NativePointer { get; set; }
        public uint GetVert(int i) { return (uint)Raw[i]; }
        public ushort MatID { get { return (ushort)((Raw[4] >> 16) & 0xffff); } }
    }

    /// <summary>Vertices as nv*3 native floats; faces as nf*5 native ints: three vertex indices,
    /// a smoothing word, then the material id in the high 16 bits of the fifth int.</summary>
    sealed class MeshObject : IMesh, ITriObject, IObjectState
    {
        readonly float[] verts;
        readonly int[] faces, tris, mats;
        readonly bool primitive;
        readonly IntPtr vptr, fptr;

        public MeshObject(float[] v, int[] t, int[] mat, bool primitive)
        {
            verts = v; tris = t; mats = mat; this.primitive = primitive;
            int nf = t.Length / 3;
            faces = new int[nf * 5];
            for (int k = 0; k < nf; k++)
            {
                faces[k * 5] = t[k * 3]; faces[k * 5 + 1] = t[k * 3 + 1]; faces[k * 5 + 2] = t[k * 3 + 2];
                faces[k * 5 + 3] = 1;
                faces[k * 5 + 4] = (mat != null && k < mat.Length ? mat[k] : 0) << 16;
            }
            vptr = Marshal.AllocHGlobal(Math.Max(1, verts.Length) * 4);
            fptr = Marshal.AllocHGlobal(Math.Max(1, faces.Length) * 4);
            Marshal.Copy(verts, 0, vptr, verts.Length);
            Marshal.Copy(faces, 0, fptr, faces.Length);
        }

        ~MeshObject() { Marshal.FreeHGlobal(vptr); Marshal.FreeHGlobal(fptr); }

        public int NumVerts { get { return verts.Length / 3; } }
        public int NumFaces { get { return faces.Length / 5; } }
        public IPoint3 GetVertPtr(int i) { var p = (Point3)GetVert(i); p.NativePointer = vptr + i * 12; return p; }
        public IFace GetFacePtr(int i) { var f = (Face)GetFace(i); f.NativePointer = fptr + i * 20; return f; }
        public IFace GetFace(int i)
        {
            var raw = new int[5];
            Array.Copy(faces, i * 5, raw, 0, 5);
            return new Face { Raw = raw };
        }
        public IPoint3 GetVert(int i) { return new Point3 { X = verts[i * 3], Y = verts[i * 3 + 1], Z = verts[i * 3 + 2] }; }

        public IMesh Mesh { get { return this; } }
        public IObject Obj { get { return this; } }
        public int CanConvertToType(IClass_ID id) { return id is ClassId ? 1 : 0; }
        public IObject ConvertToType(int time, IClass_ID id)
        {
            if (!primitive) return this;
            Interlocked.Increment(ref Scene.Copies);
            return new MeshObject(verts, tris, mats, false);
        }
        public IntPtr NativePointer { get { return fptr; } }
        public void DeleteMe() { Interlocked.Decrement(ref Scene.Copies); }
    }

    sealed class Node : IINode, IObjectState
    {
        internal readonly List<IINode> Children = new List<IINode>();
        readonly float[] tm;
        readonly MeshObject mesh;

        public Node(uint handle, float[] tm, MeshObject mesh)
        {
            Handle = handle;
            this.tm = tm ?? new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };
            this.mesh = mesh;
        }

        public uint Handle { get; }
        public int NumberOfChildren { get { return Children.Count; } }
        public IINode GetChildNode(int i) { return Children[i]; }
        public IObjectState EvalWorldState(int time, bool evalHidden) { return (IObjectState)mesh ?? this; }
        public IMatrix3 GetObjTMAfterWSM(int time, object valid) { return new Matrix3(tm); }
        public IObject Obj { get { return null; } }
    }
}
