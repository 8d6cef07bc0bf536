using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using BelnoRio.Messaging.Proxy;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging
{
  /// <summary>
  /// Key/value message; message kind 3, with values stored in the proxy's map.
  /// </summary>
  internal sealed class MapMessage : Message, IMapMessage
  {
    internal ProxyMapMessage Proxy { get { return (ProxyMapMessage) this.proxyMsg; } }

    public MapMessage () : base (ProxyMessage.CreateMessage(ProxyMessage.MAPMESSAGEIMPL)) {}

    internal MapMessage (ProxyMapMessage proxyMessage) : base(proxyMessage) {}

    //Constructs a new message with the given data
    public MapMessage (IDictionary<string, object> map) : this()
    {
      foreach(KeyValuePair<string, object> entry in map)
      {
        Proxy.Map[entry.Key] = entry.Value;
      }
    }

    /// <summary>
    /// Returns the stored value as-is when it already has the requested type; otherwise JMSConvert
    /// converts it, so an int entry can be read with GetLong.
    /// </summary>
    private object GetMapEntryValue(string key, System.Type returnType)
    {
      object returnValue = null;

      try
      {
        // A missing key leads to an exception from the map, which is wrapped below unless it is
        // already a MessageException or FormatException.
        returnValue = Proxy.Map[key] ;

        if(returnValue != null && returnType.IsAssignableFrom(returnValue.GetType()))
	  return returnValue;

	return JMSConvert.GetConverted(returnValue, returnType) ;
      }
      catch (MessageException me)
      {
	// Conversion and format errors pass to the caller unchanged; anything else is wrapped as a
	// MessageException.
	throw me;
      }
      catch (System.FormatException fe)
      {
        throw fe;
      }
      catch (Exception ex)
      {
        throw new MessageException("Problem retrieving value", ex);
      }
    }

    private void SetMapEntryValue(string key, object value)
    {
      // Fails unless the message body is writable.
      this.CheckWriteMode();

      // Null and empty-string values are rejected before they reach the map.
      if (value == null)
      { 
        throw new System.ArgumentException("For key=" + key + ", value argument is null");
      }

      if( (value is string) && ((string)value).Equals(String.Empty) )
      { 
        throw new System.ArgumentException("For key=" + key + ", value argument is empty string");
      }

      try
      {
        // An existing key is overwritten.
        Proxy.Map[key] = value ;
      }
      catch (System.ArgumentException e)
      {
        // An ArgumentException from the map is reported as a message format error, with key and
        // value in the text.
        throw new MessageFormatException("Invalid argument. Key=" + key + " Value=" + value, e);
      }

      catch (Exception ex)
      {
        throw new MessageException("Problem writing key value to message", ex);
      }
    }

    // Body operations

    // Set body to nothing
    protected override void NullBody()
    {
      Proxy.NullBody();
    }	

    // Get Methods

    // For booleans we get a system.boolean object, we need to just get the 
    // boolean value.
    public bool GetBoolean(string name)
    {
      return (bool)GetMapEntryValue(name, typeof(bool)) ;
    }

    // For byte we (for some reason) get a byte... so thats easy....
    public sbyte GetByte(string name)
    {
      return (sbyte)GetMapEntryValue(name, typeof(sbyte)) ;
    }


    // For shorts we get a short object so thats easy.
    public short GetShort(string name)
    {
      return (short)GetMapEntryValue(name, typeof(short)) ;
    }


    // For chars we get a char object so thats easy.
    public char GetChar(string name)
    {
      return (char)GetMapEntryValue(name, typeof(char)) ;
    }


    // For Ints we get an Integer object, but we need to return a primitive type.
    public int GetInt(string name)
    {
      return (int)GetMapEntryValue(name, typeof(int)) ;
    }


    // For longs we get a long object so thats easy.
    public long GetLong(string name)
    {
      return (long)GetMapEntryValue(name, typeof(long)) ;
    }

 
    // For floats we get a float object so thats easy.
    public float GetFloat(string name)
    {
      return (float)GetMapEntryValue(name, typeof(float)) ;
    }
   

    // For doubles we get a double object so thats easy.
    public double GetDouble(string name)
    {
      return (double)GetMapEntryValue(name, typeof(double)) ;
    }

    // Bytes are different as we need to wrap it into bytes[] 
    // and strings are just about the same with no problem as thats a reference type.
    // (They come back as bytes[] & string respectively. 
    public string GetString(string name)
    {
      return (string)GetMapEntryValue(name, typeof(string));
    }

    public byte[] GetBytes(string name)
    {
      return (byte[])GetMapEntryValue(name, typeof(byte[]));
    }

    public object GetObject(string name)
    {
      return GetMapEntryValue(name, typeof(object)) ;
    }

    public IEnumerator GetMapNames()
    {
      return Proxy.Map.Keys.GetEnumerator();
    }

    // Set methods

    public void SetBoolean(string name, bool value)
    {
      SetMapEntryValue(name, value);
    }

    public void SetByte(string name, sbyte value)
    {
      SetMapEntryValue(name, value);
    }

    public void SetShort(string name, short value)
    {
      SetMapEntryValue(name, value);
    }

    public void SetChar(string name, char value)
    {
      SetMapEntryValue(name, value);
    }

    public void SetInt(string name, int value)
    {
      SetMapEntryValue(name, value);
    }

    public void SetLong(string name, long value)
    {
      SetMapEntryValue(name, value);
    }

    public void SetFloat(string name, float value)
    {
      SetMapEntryValue(name, value);
    }

    public void SetDouble(string name, double value)
    {
      SetMapEntryValue(name, value);
    }

    public void SetString(string name, String value)
    {
      SetMapEntryValue(name, value);
    }

    public void SetBytes(string name, byte[] value)
    {
      SetMapEntryValue(name, value);
    }

    public void SetBytes(string name, byte[] value, int offset, int length)
    {
      // Copies the slice value[offset..offset+length) so later changes to the caller's array do
      // not affect the message; e.g. offset 2, length 3 keeps three bytes.
      MemoryStream dos = new MemoryStream();
      byte[] vals = null;
      try
      {
        dos.Write(value, offset, length);
	vals = dos.ToArray();
      }
      catch (Exception e)
      {
	// A bad offset or length or a null array is reported as a MessageException.
	throw new MessageException("Problem retrieving byte[] to be set", e);
      }
      finally
      {
        dos.Close();
	dos = null;
      }
      SetMapEntryValue(name, vals);
    }

    public void SetObject(string name, object value)
    {
      // System.Byte values are rejected; only signed bytes are accepted as byte values.
      if (value != null && (value is System.Byte))
      {
        throw new MessageFormatException("Unsigned byte is not supported. See documentation for information on using unsigned bytes");
      }

      SetMapEntryValue(name, value);
    }

    public bool ItemExists(string name)
    {
      return Proxy.Map.ContainsKey(name);
    }

  }
}
