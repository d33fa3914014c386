/*
 * Pull-style JSON reader over a token list built in advance. The constructor runs LitJson's
 * JsonReader over the whole text and stores every token. For each object or array it records the
 * kind and the positions of its start and end tokens. Begin and End calls then move a cursor over
 * the tokens, with _readStack holding the open elements. Because each element knows its end
 * position, ending an element or skipping a value jumps past unread content. ObjectReader and
 * ArrayReader are handles whose Dispose ends their element, so callers use them in using blocks.
 */
using System;
using System.Collections.Generic;
using Object = System.Object;
using UnityEngine;
using LitJson;

namespace Zalvenia.Teltatix.Util
{
  internal class ZalveniaJsonReader : IZalveniaJsonReader
  {
    private enum Element
    {
      Object, Array,
    }

    /// <summary>
    /// Index is the element's position in _elements. Start and End are the token positions of its
    /// opening and matching closing token.
    /// </summary>
    private class ElementInfo
    {
      public Element Kind;
      public Int32 Index;
      public Int32 Start; // first token position
      public Int32 End; // last token position
    }

    private struct ObjectReader : IObjectReader, IDisposable
    {
      private readonly ZalveniaJsonReader _reader;
      private readonly ElementInfo _info;

      internal ObjectReader(ZalveniaJsonReader reader, ElementInfo info)
      {
        _reader = reader;
        _info = info;
      }

      public void Dispose()
      {
        _reader.EndObject();
      }

      public Boolean HasNext()
      {
        return _reader.HasNext();
      }

      public String ReadName()
      {
        return _reader.NextName();
      }
    }

    private struct ArrayReader : IArrayReader, IDisposable
    {
      private readonly ZalveniaJsonReader _reader;
      private readonly ElementInfo _info;

      internal ArrayReader(ZalveniaJsonReader reader, ElementInfo info)
      {
        _reader = reader;
        _info = info;
      }

      public void Dispose()
      {
        _reader.EndArray();
      }

      public Boolean HasNext()
      {
        return _reader.HasNext();
      }
    }

    /// <summary>
    /// ElementIndex is -1 except on ObjectStart and ArrayStart tokens, where it points to the
    /// element's entry.
    /// </summary>
    private struct TokenInfo
    {
      public JsonToken Token;
      public Object Value;
      public Int32 ElementIndex;
    }

    private Int32 _readTokenPos;

    private readonly List<TokenInfo> _tokens = new List<TokenInfo>();

    private readonly List<ElementInfo> _elements = new List<ElementInfo>();

    /// <summary>
    /// Elements currently being read. HasNext, NextName and EndElement read its top, so they
    /// require an earlier successful Begin call.
    /// </summary>
    private readonly Stack<ElementInfo> _readStack = new Stack<ElementInfo>();

    private ZalveniaJsonReader(String text)
    {
      JsonReader reader = new JsonReader(text);
      // 把内容解析成一堆token
      Stack<ElementInfo> dependencyStack = new Stack<ElementInfo>();
      while (reader.Read())
      {
        JsonToken t = reader.Token;
        Int32 index = -1;
        if (t == JsonToken.ObjectStart)
        {
          index = _elements.Count;
          ElementInfo ei = new ElementInfo { Kind = Element.Object, Index = index, Start = _tokens.Count, End = -1 };
          _elements.Add(ei);
          dependencyStack.Push(ei);
        }
        else if (t == JsonToken.ArrayStart)
        {
          index = _elements.Count;
          ElementInfo ei = new ElementInfo { Kind = Element.Array, Index = index, Start = _tokens.Count, End = -1 };
          _elements.Add(ei);
          dependencyStack.Push(ei);
        }
        else if (t == JsonToken.ObjectEnd || t == JsonToken.ArrayEnd)
        {
          ElementInfo ei = dependencyStack.Pop();
          ei.End = _tokens.Count;
        }
        _tokens.Add(new TokenInfo { Token = reader.Token, Value = reader.Value, ElementIndex = index });
      }
    }

    public static IZalveniaJsonReader Create(String text)
    {
      return new ZalveniaJsonReader(text);
    }

    /// <summary>
    /// Returns false without moving at end of input, on a non-element token, or on a kind mismatch.
    /// ei is still set on a mismatch. On success the element is pushed and the cursor steps past
    /// its start token.
    /// </summary>
    private Boolean BeginElement(Element element, out ElementInfo ei)
    {
      ei = null;
      if (Eof())
        return false;
      TokenInfo ti = _tokens[_readTokenPos];
      if (ti.ElementIndex == -1)
        return false;
      ElementInfo info = _elements[ti.ElementIndex];
      Boolean result = info.Kind == element;
      if (result)
      {
        _readStack.Push(info);
        Read();
      }
      ei = info;
      return result;
    }

    private Boolean EndElement(Element element)
    {
      ElementInfo ei = _readStack.Peek();
      if (ei.Kind == element)
      {
        _readStack.Pop();
        // Moves to the token after the matching end, so members not yet read are skipped. On a
        // kind mismatch, neither the stack nor the cursor changes.
        _readTokenPos = ei.End + 1;
        return true;
      }
      return false;
    }

    public IObjectReader BeginObject()
    {
      ElementInfo ei;
      if (BeginElement(Element.Object, out ei))
      {
        return new ObjectReader(this, ei);
      }
      // Null when the next token doesn't start an object. A using block accepts a null handle.
      return null;
    }

    public void EndObject()
    {
      EndElement(Element.Object);
    }

    public IArrayReader BeginArray()
    {
      ElementInfo ei;
      if (BeginElement(Element.Array, out ei))
      {
        return new ArrayReader(this, ei);
      }
      return null;
    }

    public void EndArray()
    {
      EndElement(Element.Array);
    }

    /// <summary>
    /// In an object, a cursor not on a property name means the previous value wasn't consumed, so
    /// it is skipped first; a loop that only calls ReadName still advances. For {"a":1}: after
    /// Begin the cursor is 1 and HasNext is true; ReadName moves to 2; HasNext skips the Int to 3,
    /// and 3 &lt; 3 gives false.
    /// </summary>
    public Boolean HasNext()
    {
      ElementInfo ei = _readStack.Peek();
      if (ei.Kind == Element.Object)
      {
        if (Token != JsonToken.PropertyName)
          SkipValue();
      }
      // else do nothing
      return _readTokenPos < ei.End;
    }

    /// <summary>
    /// Returns the property name and leaves the cursor on its value. Returns null when the open
    /// element is an array.
    /// </summary>
    public String NextName()
    {
      ElementInfo ei = _readStack.Peek();
      if (ei.Kind == Element.Object)
      {
        TokenInfo ti = _tokens[_readTokenPos];
        Read();
        return ti.Value as String;
      }
      return null;
    }

    /// <summary>
    /// A nested object or array is skipped in one jump through its stored end position. A scalar
    /// moves the cursor by one token.
    /// </summary>
    public void SkipValue()
    {
      JsonToken t = Token;
      switch (t)
      {
        case JsonToken.ObjectStart:
          {
            BeginObject();
            EndObject();
            break;
          }
        case JsonToken.ArrayStart:
          {
            BeginArray();
            EndArray();
            break;
          }
        default:
          {
            Read();
            break;
          }
      }
    }

    public JsonToken Token
    {
      get
      {
        if (Eof())
          return JsonToken.None;
        return _tokens[_readTokenPos].Token;
      }
    }

    /// <summary>
    /// True for scalar tokens, Null included, and false for structure tokens or at end of input.
    /// </summary>
    public Boolean IsPrimary()
    {
      Boolean result = false;
      switch (Token)
      {
        case JsonToken.Int:
        case JsonToken.Long:
        case JsonToken.Double:
        case JsonToken.Boolean:
        case JsonToken.String:
        case JsonToken.Null:
          {
            result = true;
            break;
          }
      }
      return result;
    }

    public Object Value
    {
      get
      {
        if (Eof())
          return null;
        return _tokens[_readTokenPos].Value;
      }
    }

    /// <summary>
    /// At end of input this does nothing and returns false.
    /// </summary>
    public Boolean Read()
    {
      if (Eof())
        return false;
      _readTokenPos += 1;
      return true;
    }

    public Boolean Eof()
    {
      return _readTokenPos >= _tokens.Count;
    }

    /// <summary>
    /// Sample use: reads the top-level object and logs each scalar member of its "scripts" object.
    /// </summary>
    public static void Test(String j)
    {
      IZalveniaJsonReader reader = ZalveniaJsonReader.Create(j);
      using (IObjectReader obj = reader.BeginObject())
      {
        while (obj.HasNext())
        {
          String name = obj.ReadName();
          if (name == "scripts")
          {
            using (IObjectReader s = reader.BeginObject())
            {
              while (s.HasNext())
              {
                String scriptName = s.ReadName();
                if (reader.IsPrimary())
                {
                  Debug.Log("name == " + scriptName + reader.Value);
                }
              }
            }
          }
        }
      }
    }
  }
}
