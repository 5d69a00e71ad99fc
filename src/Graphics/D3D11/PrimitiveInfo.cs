/*
 * Describes how a primitive struct type maps onto Direct3D 11 input: vertex layout elements, list
 * topology, byte sizes, index counts and an index pattern. PrimitiveInfo reads this by reflection
 * from the [CustomPrimitive] attribute on the primitive type and from the [VertexField] attributes
 * on the fields of its vertex type. PrimitiveInfos<T> caches one PrimitiveInfo per T in a static
 * field, so the reflection runs once per type on first access. MultiPrimitiveInfo.Instances<...>
 * bundles up to eight of those cached infos with a count. A malformed type makes the constructor
 * throw, which surfaces as a TypeInitializationException on that first access.
 */
namespace Halfling.Graphics.D3D11
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using Halfling.Geometry;
    using SharpDX.Direct3D;
    using SharpDX.Direct3D11;
    using SharpDX.DXGI;

    /// <summary>
    /// Fixed set of eight PrimitiveInfo slots, filled in type-argument order, so Instances&lt;T1,
    /// T2&gt; puts T1 in Prim0 and T2 in Prim1.
    /// </summary>
    internal class MultiPrimitiveInfo
    {
        /// <summary>
        /// Number of filled slots; in every Instances class the slots at or beyond this count are
        /// null.
        /// </summary>
        public readonly int PrimitiveTypeCount;

        public readonly PrimitiveInfo Prim0;

        public readonly PrimitiveInfo Prim1;

        public readonly PrimitiveInfo Prim2;

        public readonly PrimitiveInfo Prim3;

        public readonly PrimitiveInfo Prim4;

        public readonly PrimitiveInfo Prim5;

        public readonly PrimitiveInfo Prim6;

        public readonly PrimitiveInfo Prim7;

        /// <summary>
        /// Accepts 0 to 7 whatever PrimitiveTypeCount is, so index 5 on a two-type instance returns
        /// null instead of throwing; only indexes outside 0 to 7 throw.
        /// </summary>
        public PrimitiveInfo this[int i]
        {
            get
            {
                switch (i)
                {
                    case 0: return this.Prim0;
                    case 1: return this.Prim1;
                    case 2: return this.Prim2;
                    case 3: return this.Prim3;
                    case 4: return this.Prim4;
                    case 5: return this.Prim5;
                    case 6: return this.Prim6;
                    case 7: return this.Prim7;
                    default: throw new ArgumentOutOfRangeException("i");
                }
            }
        }

        /// <summary>
        /// Private, so only the nested Instances classes create objects; the count is passed
        /// separately and is not checked against which slots are non-null.
        /// </summary>
        private MultiPrimitiveInfo(
            int primTypeCount,
            PrimitiveInfo prim0,
            PrimitiveInfo prim1 = null,
            PrimitiveInfo prim2 = null,
            PrimitiveInfo prim3 = null,
            PrimitiveInfo prim4 = null,
            PrimitiveInfo prim5 = null,
            PrimitiveInfo prim6 = null,
            PrimitiveInfo prim7 = null
        )
        {
            this.PrimitiveTypeCount = primTypeCount;

            this.Prim0 = prim0;
            this.Prim1 = prim1;
            this.Prim2 = prim2;
            this.Prim3 = prim3;
            this.Prim4 = prim4;
            this.Prim5 = prim5;
            this.Prim6 = prim6;
            this.Prim7 = prim7;
        }

        /// <summary>
        /// Each closed generic type holds one shared instance built on first access, so repeated
        /// requests with the same type arguments in the same order return the same object.
        /// </summary>
        public static class Instances<T1> where T1 : unmanaged
        {
            public static readonly MultiPrimitiveInfo Instance = new MultiPrimitiveInfo(
                1,
                PrimitiveInfos<T1>.Info
            );
        }

        public static class Instances<T1, T2> where T1 : unmanaged where T2 : unmanaged
        {
            public static readonly MultiPrimitiveInfo Instance = new MultiPrimitiveInfo(
                2,
                PrimitiveInfos<T1>.Info, PrimitiveInfos<T2>.Info
            );
        }

        public static class Instances<T1, T2, T3> where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged
        {
            public static readonly MultiPrimitiveInfo Instance = new MultiPrimitiveInfo(
                3,
                PrimitiveInfos<T1>.Info, PrimitiveInfos<T2>.Info, PrimitiveInfos<T3>.Info
            );
        }

        public static class Instances<T1, T2, T3, T4> where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged where T4 : unmanaged
        {
            public static readonly MultiPrimitiveInfo Instance = new MultiPrimitiveInfo(
                4,
                PrimitiveInfos<T1>.Info, PrimitiveInfos<T2>.Info, PrimitiveInfos<T3>.Info, PrimitiveInfos<T4>.Info
            );
        }

        public static class Instances<T1, T2, T3, T4, T5> where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged
        {
            public static readonly MultiPrimitiveInfo Instance = new MultiPrimitiveInfo(
                5,
                PrimitiveInfos<T1>.Info, PrimitiveInfos<T2>.Info, PrimitiveInfos<T3>.Info, PrimitiveInfos<T4>.Info, PrimitiveInfos<T5>.Info
            );
        }

        public static class Instances<T1, T2, T3, T4, T5, T6> where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged where T6 : unmanaged
        {
            public static readonly MultiPrimitiveInfo Instance = new MultiPrimitiveInfo(
                6,
                PrimitiveInfos<T1>.Info, PrimitiveInfos<T2>.Info, PrimitiveInfos<T3>.Info, PrimitiveInfos<T4>.Info, PrimitiveInfos<T5>.Info, PrimitiveInfos<T6>.Info
            );
        }

        public static class Instances<T1, T2, T3, T4, T5, T6, T7> where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged where T6 : unmanaged where T7 : unmanaged
        {
            public static readonly MultiPrimitiveInfo Instance = new MultiPrimitiveInfo(
                7,
                PrimitiveInfos<T1>.Info, PrimitiveInfos<T2>.Info, PrimitiveInfos<T3>.Info, PrimitiveInfos<T4>.Info, PrimitiveInfos<T5>.Info, PrimitiveInfos<T6>.Info, PrimitiveInfos<T7>.Info
            );
        }

        public static class Instances<T1, T2, T3, T4, T5, T6, T7, T8> where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged where T6 : unmanaged where T7 : unmanaged where T8 : unmanaged
        {
            public static readonly MultiPrimitiveInfo Instance = new MultiPrimitiveInfo(
                8,
                PrimitiveInfos<T1>.Info, PrimitiveInfos<T2>.Info, PrimitiveInfos<T3>.Info, PrimitiveInfos<T4>.Info, PrimitiveInfos<T5>.Info, PrimitiveInfos<T6>.Info, PrimitiveInfos<T7>.Info, PrimitiveInfos<T8>.Info
            );
        }
    }

    /// <summary>
    /// One PrimitiveInfo per T, built by the static initializer the first time Info is read and
    /// then reused.
    /// </summary>
    internal static class PrimitiveInfos<T> where T : unmanaged
    {
        public static readonly PrimitiveInfo Info = new PrimitiveInfo(typeof(T));
    }

    /// <summary>
    /// Layout and index facts for one primitive struct, all computed once in the constructor and
    /// read-only afterwards.
    /// </summary>
    internal class PrimitiveInfo
    {
        public readonly InputElement[] InputElements;
        public readonly PrimitiveTopology UnderlyingTopology;
        public readonly Int32 UnderlyingCount;
        public readonly Int32 VertexByteSize;
        public readonly Int32 PrimitiveByteSize;
        public readonly Int32 TotalIndexCount;
        public readonly Int32 TotalVertexCount;
        /// <summary>
        /// How many whole primitives fit in the shared index buffer of
        /// D3D11GraphicsManager.INDEX_BUFFER_COUNT entries; integer division drops any leftover
        /// entries.
        /// </summary>
        public readonly Int32 IndexBufferPrimitives;
        public readonly UInt16[] IndexPattern;

        public PrimitiveInfo(Type type)
        {
            // The attribute is required; without it no other field can be derived, so construction
            // stops here.
            var attr = (CustomPrimitiveAttribute)Attribute.GetCustomAttribute(type, typeof(CustomPrimitiveAttribute));
            if (attr == null)
                throw new InvalidOperationException(String.Format("Custom primitive type {0} does not have a [CustomPrimitive] attribute.", type));

            var inputElements = new List<InputElement>();
            // Non-public fields are included as well. Only fields carrying [VertexField] become
            // input elements, and each offset comes from Marshal.OffsetOf, so the layout does not
            // depend on the order GetFields returns.
            foreach (var vertexField in attr.VertexType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                var vAttr = (VertexFieldAttribute)Attribute.GetCustomAttribute(vertexField, typeof(VertexFieldAttribute));
                if (vAttr != null)
                {
                    // Every element is per-vertex data in input slot 0; the format follows the
                    // field's CLR type and the offset follows the marshaled struct layout.
                    var element = new InputElement()
                    {
                        AlignedByteOffset = Marshal.OffsetOf(attr.VertexType, vertexField.Name).ToInt32(),
                        Classification = InputClassification.PerVertexData,
                        Format = GetInputFormat(vertexField.FieldType),
                        InstanceDataStepRate = 0,
                        SemanticName = GetSemanticName(vAttr.Semantic),
                        SemanticIndex = vAttr.SemanticIndex,
                        Slot = 0,
                    };
                    inputElements.Add(element);
                }
            }
            this.InputElements = inputElements.ToArray();

            // Topology and vertex count come from the same UnderlyingType, so a value that neither
            // helper knows throws here.
            this.UnderlyingTopology = GetUnderlyingPrimitiveTopology(attr.UnderlyingType);
            this.UnderlyingCount = attr.UnderlyingCount;
            var underlyingVertexCount = GetUnderlyingVertexCount(attr.UnderlyingType);

            // Marshaled sizes match the unmanaged layout used for the offsets above.
            this.VertexByteSize = Marshal.SizeOf(attr.VertexType);
            this.PrimitiveByteSize = Marshal.SizeOf(type);
            // For example, a quad built from 2 triangles needs 2 * 3 = 6 indexes.
            this.TotalIndexCount = this.UnderlyingCount * underlyingVertexCount;
            // The primitive struct is treated as a run of whole vertices; for example, 128 bytes
            // of 32-byte vertices gives 4, and any remainder is dropped by integer division.
            this.TotalVertexCount = this.PrimitiveByteSize / this.VertexByteSize;
            // For example, with 6-index quads this is INDEX_BUFFER_COUNT / 6 primitives per full
            // index buffer.
            this.IndexBufferPrimitives = D3D11GraphicsManager.INDEX_BUFFER_COUNT / this.TotalIndexCount;

            // Runs after all sizes are set, because the expected length is TotalIndexCount; a
            // pattern of any other length throws.
            this.IndexPattern = attr.IndexPattern;
            if (this.IndexPattern.Length != this.TotalIndexCount)
                throw new InvalidOperationException(String.Format("Custom primitive type {0} provided {1} indexes but we expected {2}.", type, this.IndexPattern.Length, this.TotalIndexCount));
        }

        /// <summary>
        /// Only float-based types map to a format; any other field type, such as int or double,
        /// throws, so a vertex struct cannot carry it as a [VertexField].
        /// </summary>
        private static SharpDX.DXGI.Format GetInputFormat(Type fieldType)
        {
            // One to four 32-bit float channels; Vector4D and Color share the four-channel format.
            if (fieldType == typeof(Single))
                return Format.R32_Float;
            else if (fieldType == typeof(Vector2D))
                return Format.R32G32_Float;
            else if (fieldType == typeof(Vector3D))
                return Format.R32G32B32_Float;
            else if (fieldType == typeof(Vector4D) || fieldType == typeof(Color))
                return Format.R32G32B32A32_Float;
            else
                throw new InvalidOperationException("Field type '" + fieldType.Name + "' is not supported in vertex structures.");
        }

        /// <summary>
        /// Returns the HLSL semantic name; combined with SemanticIndex, a TextureCoordinate field
        /// with index 1 binds to TEXCOORD1 in the shader.
        /// </summary>
        private static String GetSemanticName(Semantic semantic)
        {
            switch (semantic)
            {
                case Semantic.Position: return "POSITION";
                case Semantic.Normal: return "NORMAL";
                case Semantic.TextureCoordinate: return "TEXCOORD";
                case Semantic.Tangent: return "TANGENT";
                case Semantic.PositionTransformed: return "POSITIONT";
                case Semantic.Color: return "COLOR";
                case Semantic.Fog: return "FOG";
                default:
                    // Enum values not listed here throw, so a new Semantic member needs a case
                    // here before it can be used.
                    throw new NotSupportedException(String.Format("Unknown SemanticClass '{0}'.", semantic));
            }
        }

        /// <summary>
        /// Always a list topology, never a strip, which is what lets the index counts below be a
        /// simple multiple of UnderlyingCount.
        /// </summary>
        private static PrimitiveTopology GetUnderlyingPrimitiveTopology(UnderlyingPrimitiveType underlyingType)
        {
            switch (underlyingType)
            {
                case UnderlyingPrimitiveType.Point: return PrimitiveTopology.PointList;
                case UnderlyingPrimitiveType.Line: return PrimitiveTopology.LineList;
                case UnderlyingPrimitiveType.Triangle: return PrimitiveTopology.TriangleList;
                default:
                    throw new NotSupportedException(String.Format("Unknown UnderlyingPrimitiveType '{0}'.", underlyingType));
            }
        }

        /// <summary>
        /// Vertices per list element for the matching topology above; the two switches must stay in
        /// step or TotalIndexCount will not match the draw topology.
        /// </summary>
        private static Int32 GetUnderlyingVertexCount(UnderlyingPrimitiveType underlyingType)
        {
            switch (underlyingType)
            {
                case UnderlyingPrimitiveType.Point: return 1;
                case UnderlyingPrimitiveType.Line: return 2;
                case UnderlyingPrimitiveType.Triangle: return 3;
                default:
                    throw new NotSupportedException(String.Format("Unknown UnderlyingPrimitiveType '{0}'.", underlyingType));
            }
        }
    }
}
