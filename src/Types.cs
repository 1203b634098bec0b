using System;
using System.Buffers.Binary;

namespace libsecondlife
{
    /// <summary>
    /// A 16-byte identifier, printed as its bytes in wire order in 8-4-4-4-12 hex form.
    /// </summary>
    public struct LLUUID
    {
        private Guid uuid;

        public void FromBytes(byte[] source, int pos)
        {
            uuid = new Guid(source.AsSpan(pos, 16), true);
        }

        public byte[] GetBytes()
        {
            return uuid.ToByteArray(true);
        }

        public override string ToString()
        {
            return uuid.ToString();
        }
    }

    /// <summary>
    /// Three floats, 12 bytes little-endian on the wire.
    /// </summary>
    public struct LLVector3
    {
        public float X;
        public float Y;
        public float Z;

        public void FromBytes(byte[] source, int pos)
        {
            X = BinaryPrimitives.ReadSingleLittleEndian(source.AsSpan(pos));
            Y = BinaryPrimitives.ReadSingleLittleEndian(source.AsSpan(pos + 4));
            Z = BinaryPrimitives.ReadSingleLittleEndian(source.AsSpan(pos + 8));
        }

        public byte[] GetBytes()
        {
            byte[] bytes = new byte[12];
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(0), X);
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(4), Y);
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(8), Z);
            return bytes;
        }

        public override string ToString()
        {
            return String.Format("<{0}, {1}, {2}>", X, Y, Z);
        }
    }

    /// <summary>
    /// A rotation; on the wire only X, Y and Z, as W is rebuilt from a length of 1.
    /// </summary>
    public struct LLQuaternion
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public void FromBytes(byte[] source, int pos, bool normalized)
        {
            LLVector3 xyz = new LLVector3();
            xyz.FromBytes(source, pos);
            X = xyz.X; Y = xyz.Y; Z = xyz.Z;
            W = normalized ? MathF.Sqrt(MathF.Max(0f, 1f - X * X - Y * Y - Z * Z))
                : BinaryPrimitives.ReadSingleLittleEndian(source.AsSpan(pos + 12));
        }

        public byte[] GetBytes()
        {
            // A negative W is sent as the same rotation negated, so that W is rebuilt as positive.
            float sign = W < 0 ? -1f : 1f;
            LLVector3 xyz = new LLVector3 { X = X * sign, Y = Y * sign, Z = Z * sign };
            return xyz.GetBytes();
        }

        public override string ToString()
        {
            return String.Format("<{0}, {1}, {2}, {3}>", X, Y, Z, W);
        }
    }
}
