/*
 * Wraps a date as a typed call argument that is written to and read from the message stream with
 * its client type id, and can be reset from a reference holder. Constructors take an IRISDate, a
 * DateTime or a nullable DateTime, and PutNext, GetNext and ToServerType all pass TypeId to the
 * IRISDate conversions.
 */
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.ObjBind.IO;
using System;

namespace InterSystems.Data.IRISTypes
{
  public class IRISDateArgument : IRISArgument
  {
    private IRISDate myVal;

    public IRISDateArgument(IRISDate val, ClientTypeId typeId, bool byRef)
      : base(typeId, byRef)
    {
      this.myVal = val;
    }

    public IRISDateArgument(IRISDate val, ClientTypeId typeId)
      : this(val, typeId, false)
    {
    }

    public IRISDateArgument(DateTime val, ClientTypeId typeId, bool byRef)
      : base(typeId, byRef)
    {
      this.myVal = (IRISDate) val;
    }

    public IRISDateArgument(DateTime val, ClientTypeId typeId)
      : this(val, typeId, false)
    {
    }

    public IRISDateArgument(DateTime? val, ClientTypeId typeId, bool byRef)
      : base(typeId, byRef)
    {
      // A null DateTime? leaves myVal unassigned, so Value returns the field's default.
      if (!val.HasValue)
        return;
      this.myVal = (IRISDate) val.Value;
    }

    public IRISDateArgument(DateTime? val, ClientTypeId typeId)
      : this(val, typeId, false)
    {
    }

    public IRISDateArgument(ClientTypeId typeId, bool byRef)
      : base(typeId, byRef)
    {
    }

    public IRISDateArgument(ClientTypeId typeId)
      : this(typeId, false)
    {
    }

    public IRISDate Value
    {
      get
      {
        return this.myVal;
      }
    }

    public override object _Value
    {
      get
      {
        return (object) this.Value;
      }
    }

    internal override void PutNext(MsgWriter writer)
    {
      this.myVal.PutNext(writer, this.TypeId);
    }

    internal override void GetNext(MsgReader reader)
    {
      // Replaces the held date with the one decoded using this argument's type id.
      this.myVal = IRISDate.GetNext(reader, this.TypeId);
    }

    internal override int LikelySerialSize
    {
      get
      {
        // Fixed size estimate, whatever date is held.
        return 10;
      }
    }

    internal override object ToServerType()
    {
      return this.myVal.ToServerType(this.TypeId);
    }

    internal override void SetValue(IRISReference valueHolder)
    {
      object obj = valueHolder.value;
      if (obj is long)
      {
        this.myVal.Init((long) obj, this.TypeId);
      }
      else
      {
        if (obj == null)
        {
          this.myVal = IRISDate.Null;
        }
        else
        {
          long result;
          // A numeric string such as "12345" is parsed to 12345 and passed to Init; any other
          // non-long value returns with the date unchanged.
          if (!(obj is string) || !long.TryParse((string) obj, out result))
            return;
          this.myVal.Init(result, this.TypeId);
        }
      }
    }
  }
}
