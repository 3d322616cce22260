// Stand-in for Valheim's ZPackage: a byte buffer that values are written to and read back from, in order.
using System.IO;
using UnityEngine;

/// <summary>
/// Writes and reads share one stream, so values come back only in the order they were written. The
/// byte[] constructor rewinds the stream so the package can be read from its start.
/// </summary>
public class ZPackage
{
	private MemoryStream m_stream = new MemoryStream();
	private BinaryWriter m_writer;
	private BinaryReader m_reader;

	public ZPackage()
	{
		m_writer = new BinaryWriter(m_stream);
		m_reader = new BinaryReader(m_stream);
	}

	public ZPackage(byte[] data) : this()
	{
		m_writer.Write(data);
		m_stream.Position = 0;
	}

	public void Write(int data) => m_writer.Write(data);
	public void Write(long data) => m_writer.Write(data);
	public void Write(float data) => m_writer.Write(data);
	public void Write(bool data) => m_writer.Write(data);
	public void Write(string data) => m_writer.Write(data ?? "");

	public void Write(Vector3 v3)
	{
		m_writer.Write(v3.x);
		m_writer.Write(v3.y);
		m_writer.Write(v3.z);
	}

	public void Write(Quaternion q)
	{
		m_writer.Write(q.x);
		m_writer.Write(q.y);
		m_writer.Write(q.z);
		m_writer.Write(q.w);
	}

	public void Write(Vector2i v2)
	{
		m_writer.Write(v2.x);
		m_writer.Write(v2.y);
	}

	public void Write(ZDOID id)
	{
		m_writer.Write(id.UserID);
		m_writer.Write(id.ID);
	}

	public int ReadInt() => m_reader.ReadInt32();
	public long ReadLong() => m_reader.ReadInt64();
	public float ReadSingle() => m_reader.ReadSingle();
	public bool ReadBool() => m_reader.ReadBoolean();
	public string ReadString() => m_reader.ReadString();

	public Vector3 ReadVector3()
	{
		float x = m_reader.ReadSingle();
		float y = m_reader.ReadSingle();
		float z = m_reader.ReadSingle();
		return new Vector3(x, y, z);
	}

	public Quaternion ReadQuaternion()
	{
		float x = m_reader.ReadSingle();
		float y = m_reader.ReadSingle();
		float z = m_reader.ReadSingle();
		float w = m_reader.ReadSingle();
		return new Quaternion(x, y, z, w);
	}

	public Vector2i ReadVector2i()
	{
		int x = m_reader.ReadInt32();
		int y = m_reader.ReadInt32();
		return new Vector2i(x, y);
	}

	public ZDOID ReadZDOID()
	{
		long user = m_reader.ReadInt64();
		uint id = m_reader.ReadUInt32();
		return new ZDOID(user, id);
	}

	public byte[] GetArray()
	{
		m_writer.Flush();
		return m_stream.ToArray();
	}
}
