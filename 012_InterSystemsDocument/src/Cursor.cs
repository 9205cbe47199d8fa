namespace InterSystems.Document;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using InterSystems.Data.IRISClient.ADO;

/**
 * {@code Cursor} provides enumerator-style objects that you can use to sequentially step through the {@code Document}
 * objects that result from a Query.
 *
 * You cannot instantiate  Cursor  objects directly, but must instead retrieve one to several
 *  Cursor  objects from a query by invoking the  query.execute  method.
 */
public class Cursor : IEnumerator<Document>, IDisposable
{
    private readonly Query query;
    private bool closed;
    private readonly Collection virtualCollection;
    private long size;
    private List<Document>? documents;
    private IRIS iris;
    private string? first;
    private IRISObject? _current;
    private IRISObject iterator;
    /// <summary>
    /// Each access asks the server for the current key and then fetches the whole document, so
    /// reading Current twice costs two lookups. Returns null before the first MoveNext or past the
    /// end.
    /// </summary>
    public Document? Current
    {
        get
        {
            var documentKey = _current?.InvokeString("get", "key");
            return documentKey != null ? this.virtualCollection.Get(documentKey) : null;
        }
    }

    object? System.Collections.IEnumerator.Current => this.Current;
	/// <summary>
	/// Advances the server-side iterator; false once next yields null.
	/// </summary>
	public bool MoveNext(){
        checkClosed();
        _current = (IRISObject) iterator.InvokeObject("next");
        return this._current != null;
	}

	[MemberNotNull(new []{"iris", "iterator"})]
    public void Reset(){
        checkClosed();
        iris = virtualCollection.ServerGetIris();
        // $system.document.get returns a %SYSTEM.document object
        var sysDocObject = (IRISObject) iris.ClassMethodObject("%SYSTEM.document", "get", virtualCollection.name);
        //Moving through the object obtained, you get an iterator
        iterator = (IRISObject) sysDocObject.InvokeObject("iterator");
	}

    /// <summary>
    /// Only marks the cursor closed; later calls throw through checkClosed.
    /// </summary>
    public void Dispose()
    {
        this.closed = true;
    }
    
    /**
     * Internal use only: Constructs a new  Cursor .
     *
     * @param q
     * @param c
     */
    internal Cursor(Query q, Collection c)
    {
        this.query = q;
        this.virtualCollection = c;
        this.size = this.virtualCollection.Size();
        this.Reset();
    }

    /**
     * Gets all of the documents at once, in a {@link List}.
     *
     * <p> After calling the  getAll  method, you should not attempt to call the methods described above.
     *
     * @return All of the documents, as a {@code List<Document>}
     */
    [MemberNotNull(new []{"documents"})]
    public List<Document> GetAll(){
        this.documents = this.virtualCollection.GetAll();
        return this.documents;
	}

	/**
     * Tests if this cursor has any more documents to deliver.
     *
     * @return  {@code true} if and only if this <code>Cursor</code> object has at least one additional document
     *          that can be retrieved by its <code>MoveNext</code> method.
     *
     * @see Cursor#MoveNext
     */
    public bool? HasNext(){
        checkClosed();
        return iterator.InvokeBool("hasNext");
	}

	/**
	 * Not supported.
	 * 
	 */
    public string DeleteCurrent(){
        checkClosed();
        throw new System.NotSupportedException();
	}

	/**
     * Not supported.
     * @return
     */
    public string ReplaceCurrent(Document document){
        checkClosed();
        throw new System.NotSupportedException();
    }

    /**
     * Gets the number of objects returned by the query.
     *
     * @return the number of objects returned by the query.
     */
    public long Count() {
        checkClosed();
        return this.size;
    }
    /**
     * Retrieves the first document in the {@code Cursor} and positions the cursor at this document. If there are
     * no documents next returns null.
     *
     * @return the first document in this {@code Cursor} object; if no documents exist, returns null.
     */
    public Document? First() {
        checkClosed();
        
        if (first != null) {
            return virtualCollection.Get(first);
        }
        
        this.Reset();
        if (this.MoveNext()){
            var doc = this.Current;
            this.first = doc?.GetID();
            return doc;
        }
        else return null;
    }
    
    /**
     * Not supported.
     */
    public Document Previous() {
        checkClosed();
        throw new System.NotSupportedException();
    }
    
    /**
     * Not supported.
     */
    public Document Last() {
        checkClosed();
        throw new System.NotSupportedException();
        
    }

    /**
     * Not supported.
     *
     * @param position
     * @return
     */
    public Document Absolute(long position) {
        checkClosed();
        throw new System.NotSupportedException();
    }
    
    /**
     * Gets a {@link List} of {@link Document} objects in {@code Cursor} neighboring indices between start (inclusive)
     * to end (exclusive).
     *
     * <p> If the length of the slice exceeds the length of the {@code Cursor}, or if {@code end} is greater than
     * the size of the {@code Cursor}, a slice between start (inclusive) to the end of the {@code Cursor} is provided.
     *
     * @param start  the start index (non-negative integer) of the slice. If {@code start} is 0, the slice starts from
     *               the first document in this {@code Cursor}
     * @param end    the end index (non-negative integer) of the slice. If {@code end} is 0, the slice ends at the last
     *               document in the {@code Cursor}
     * @return a {@code List<Document>} containing all the objects that would otherwise be traversed using
     *         Cursor's {@link #MoveNext} method.
     */
    public List<Document> Slice(long start, long end){
        checkClosed();

        if (start < 0 || end < 0) throw new ArgumentException("start and end must be non-negative");
        
        var docsInSlice = new List<Document>();
        
        if (start > 0) this.Skip(start);
        
        // if end is 0, start through the rest of the cursor
        long endStart = end > 0 ? end : size;
        long count = endStart - start;
        for (long i = 0; i < count; i++){
            if (!MoveNext()) break;
            docsInSlice.Add(this.Current!);
        }
        return docsInSlice;
	}

	/**
	 * Discards the given number of items from the Cursor
	 * 
	 * @param items Number of items to discard
     */
    public Cursor Skip(long items){
        checkClosed();
        for (long j=0; j<items; j++)
        {
            if (!MoveNext()) break;
        }
        return this;
    }

    private void checkClosed()
    {
        if (this.closed) throw new DriverException("This cursor is closed.");
    }
}
