namespace InterSystems.Document;
using System.Collections.Generic;
using System.Data.Common;
using InterSystems.Data.IRISClient.ADO;

/// <summary>
/// Pool of connections
/// </summary>
public class DataSource
{
	private Stack<Connection> pool;
	private string? serverLocale;
	private string? connectionString;
	private bool closed;
	
	/// <summary>
	/// Instances are created only through CreateDataSource.
	/// </summary>
	private DataSource()
	{
        pool = new Stack<Connection>();
	}

	/// <summary>
	/// Create a datasource
	/// </summary>
	/// <returns>The DataSource object</returns>
	public static DataSource CreateDataSource()
	{
        return new DataSource();
	}
	
	/**
     * Gets the number of the connections in the {@code DataSource} object at the moment.
     *
     * @return the number of the connections in this {@code DataSource} object.
     * @throws DriverException if the {@code DataSource} object is closed.
     */
    public int GetSize() {
        checkIfClosed();
        lock (pool){
            return pool.Count;
        }
    }

    /// <summary>
    /// Used only for connections opened afterwards; connections already in the pool keep their
    /// settings.
    /// </summary>
    public void SetConnectionString(string? connectionString)
    {
        this.connectionString = connectionString;
    }
    
    /**
     * Pre-start the initial connections for this {@code DataSource} object without waiting for connection requests.
     *
     * @param connectionCount the number of initial connections to be pre-started
     * @throws DriverException if the {@code connectionCount} parameter is less than 1 or the pool is not empty
     *                           or the {@code DataSource} object is already closed.
     */
    public void PreStart(int connectionCount) {
        if (connectionCount < 1) throw new DriverException($"Invalid initial size: {connectionCount}");
        if (pool.Count != 0) throw new DriverException("Unable to set initial size: pool not empty.");
        checkIfClosed();
        addConnections(connectionCount);
    }
    
    /**
     * Changes the size of the {@code DataSource} object. If the new size is greater than the
     * current size, new connections will be created and added to the {@code DataSource}
     * object. If the new size is less than the current size, connections are removed from the
     * {@code DataSource}object and closed.
     *
     * @param size the new size of the {@code DataSource}
     * @throws DriverException if the {@code DataSource} object is closed.
     */
    public void Resize(int size) {
        checkIfClosed();
        // Remove connections
        if (pool.Count > size) {
            for (int i = 0, endI =  pool.Count - size; i < endI; i ++) {
                lock (pool){
                    pool.Pop().Close();
                }
            }
        } else if (size > pool.Count) {
            // Create more connections
            addConnections(size - pool.Count);
        }
    }
    
    /**
     * Retrieves a {@code Connection} object from the pool for exclusive use.  A {@code Connection} object retrieved
     * from a {@code DataSource} must be returned to the pool using the method {@code releaseConnection}.  It is
     * recommended to use a {@code try/finally} statement to ensure that each connection will be returned to the pool.
     *
     * @return a {@code Connection} object.
     * @throws DriverException if the {@code DataSource} object is closed.
     *
     * @see Connection
     * @see #releaseConnection
     */
    public Connection GetConnection() {
        checkIfClosed();
        lock (pool){
            if (pool.Count == 0) {
                addConnections(1);
            }
            return pool.Pop();
        }
    }
    
    /**
     * Releases the {@code connection} back to the {@code DataSource}. The {@code Connection} object becomes eligible
     * for borrowing once it is released.
     *
     * @param connection a {@code Connection} object returned by {@code getConnection}
     * @throws DriverException if the {@code DataSource} object is closed.
     *
     * @see Connection
     * @see #getConnection
     */
    public void ReleaseConnection(Connection connection) {
        checkIfClosed();
        lock (pool){
            pool.Push(connection);
        }
    }
    
    /**
     * Closes all connections associated with this {@code DataSource} object. Once closed, the {@code DataSource}
     * object can no longer be used to retrieve {@code Connection} objects.
     */
    public void Close() {
        lock (pool){
            closed = true;
            while (pool.Count != 0) (pool.Pop()).Close();
        }
    }

    /// <summary>
    /// Each connection is opened before it is pushed, so the pool never holds an unopened
    /// connection. The server locale is recorded from the first connection only.
    /// </summary>
    private void addConnections(int size) {
        for (int i = 0; i < size; i++) {
            var c = new Connection(this);
            c.ConnectionString = this.connectionString;
            c.Open();
            lock (pool){
                pool.Push(c);
            }
            serverLocale ??= c.ServerLocaleString;
        }
    }

    private void checkIfClosed()
    {
        if (this.closed) throw new DriverException("DataSource is closed.");
    }
}
