using System;
using InterSystems.Data.IRISClient.ObjBind.IO;
using InterSystems.Data.IRISTypes;

namespace InterSystems.Data.IRISClient
{
    /// <summary>
    /// PropertyData
    /// </summary>
    internal class PropertyData
    {
        /// <summary>
        /// ii and jj locate the property inside the object's nodes, and they are sent with literal
        /// sets.
        /// </summary>
        private long oref;
        private string name;
        private int ii;
        private int jj;
        private int modFlag;
        private MsgStreamElem data;

        private ClientTypeId typeId;
        private BindingsConnection conn;

        /// <summary>
        /// Gets a value indicating whether this instance is object.
        /// </summary>
        /// <value><c>true</c> if this instance is object; otherwise, <c>false</c>.</value>
        public bool IsObject { get { return this.typeId == ClientTypeId.tObject; } }

        /// <summary>
        /// Gets the type id.
        /// </summary>
        /// <value>The type id.</value>
        public ClientTypeId TypeId { get { return this.typeId; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyData"/> class.
        /// </summary>
        /// <param name="conn">The conn.</param>
        /// <param name="oref">The oref.</param>
        /// <param name="name">The name.</param>
        /// <param name="arg">The arg.</param>
        /// <param name="ii">The ii.</param>
        /// <param name="jj">The jj.</param>
        /// <param name="modFlag">The mod flag.</param>
        public PropertyData(BindingsConnection conn, long oref, string name, IRISArgument arg, int ii, int jj, int modFlag)
        {
            this.conn = conn;
            this.oref = oref;
            this.name = name;
            this.typeId = arg.TypeId;
            // The argument is serialised once at creation; later reads rewind and decode this
            // buffer.
            data = new MsgStreamElem(arg.LikelySerialSize);

            MsgWriter writer = conn.GetCmnSysListWriter(data);
            arg.PutNext(writer);

            this.ii = ii;
            this.jj = jj;
            this.modFlag = modFlag;
        }

        /// <summary>
        /// Updates the specified arg.
        /// </summary>
        /// <param name="arg">The arg.</param>
        public void Update(IRISArgument arg)
        {
            // Reset discards the earlier value so only the latest set is kept and sent.
            data.Reset();
            typeId = arg.TypeId;
            MsgWriter writer = conn.GetCmnSysListWriter(data);
            arg.PutNext(writer);
        }

        /// <summary>
        /// Gets the specified val.
        /// </summary>
        /// <param name="val">The val.</param>
        public void Get(IRISReturnValue val)
        {
            this.data.Rewind();
            MsgReader reader = conn.GetCmnSysListReader(data);
            object obj;
            reader.GetNext(out obj);
            val.SetValue(obj);
        }

        /// <summary>
        /// Gets the object descr.
        /// </summary>
        /// <returns></returns>
        public string GetObjDescr()
        {
            this.data.Rewind();
            MsgReader reader = conn.GetCmnSysListReader(data);
            string objId;
            reader.GetNext(out objId);
            return objId;
        }

        /// <summary>
        /// Puts the next lit.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public void PutNextLit(MsgWriter writer)
        {
            writer.PutNext(oref);
            writer.PutNext(ii);
            writer.PutNext(jj);
            writer.PutNext(modFlag);
            // Writes only the used length, since GetBuffer can return a larger backing array.
            writer.Output.Write(this.data.GetBuffer(), 0, (int)this.data.Length);
        }

        /// <summary>
        /// Puts the next obj.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public void PutNextObj(MsgWriter writer)
        {
            writer.PutNext(oref);
            writer.PutNext(name);
            writer.Output.Write(this.data.GetBuffer(), 0, (int)this.data.Length);
        }
    }
}
