/*
 * Reads primitive values and strings from a byte array through a cursor that each sequential Read
 * call advances by the value's size. Numbers come from BitConverter, so they use the platform's
 * byte order, and strings are zero-terminated UTF-8.
 */
using System;
using System.Text;

namespace Carving
{
	public class ByteReader
	{
		private readonly byte[] bytes;
		/// <summary>
		/// Cursor into bytes. It starts at 0, and only the sequential Read methods move it forward.
		/// </summary>
		private int index;

		public ByteReader( byte[] bytes )
		{
			this.bytes = bytes;
		}

		public sbyte ReadInt8()
		{
			sbyte val = (sbyte)bytes[ index ];
			index++;
			return val;
		}

		/// <summary>
		/// Peeks at a byte at an absolute position without touching the cursor.
		/// </summary>
		public sbyte ReadByte( int index )
		{
			return (sbyte)bytes[ index ];
		}

		public char ReadChar()
		{
			char val = BitConverter.ToChar( bytes, index );
			index += 2;
			return val;
		}

		public short ReadInt16()
		{
			short val = BitConverter.ToInt16( bytes, index );
			index += 2;
			return val;
		}

		public int ReadInt32()
		{
			int val = BitConverter.ToInt32( bytes, index );
			index += 4;
			return val;
		}

		public long ReadInt64()
		{
			long val = BitConverter.ToInt64( bytes, index );
			index += 8;
			return val;
		}

		public bool ReadBool()
		{
			return ( ReadInt8() == 0 ) ? false : true;
		}

		public float ReadFloat()
		{
			float val = BitConverter.ToSingle( bytes, index );
			index += 4;
			return val;
		}

		public double ReadDouble()
		{
			double val = BitConverter.ToDouble( bytes, index );
			index += 8;
			return val;
		}

		/// <summary>
		/// Consumes bytes through the zero terminator, so the cursor ends past it while the decoded
		/// length excludes it. For two bytes then a zero starting at 0, the cursor ends at 3 and 3
		/// - 0 - 1 = 2 bytes are decoded.
		/// </summary>
		public string ReadString()
		{
			int start = index;
			while ( ReadInt8() != 0 )
			{
				// NOP
			}
			return Encoding.UTF8.GetString( bytes, start, index - start - 1 );
		}

		/// <summary>
		/// The parameter shadows the field, so this scans from the given position and leaves the
		/// cursor unchanged.
		/// </summary>
		public string ReadString( int index )
		{
			int start = index;
			while ( ReadByte( index ) != 0 )
			{
				index++;
			}
			return Encoding.UTF8.GetString( bytes, start, index - start );
		}
	}
}
