using System;
using System.Collections;
#if (!SERVER_SIDE) || (!UNMANAGED)
using InterSystems.Data.CacheTypes; // QueryRuntimeMode
#endif

namespace InterSystems.Data.CacheClient
{
	internal class CachedSQL
	{
		internal int 				hasReturnValue;
		internal STMT_TYPE 			statementType;
		internal String				sqlText;
		internal ArrayList			parameters;	
		internal int				resultSetConcurrency;
		internal SysList			additionalParameterInfo;
		internal bool				hasNamedParameters;
		internal int				refCount;
		internal bool				serverVerified;		//the command was fully verified in ExecuteDirect mode

		internal CachedSQL( CacheCommand stmt )
		{
			this.refCount = 1;
			this.serverVerified = false;
			this.hasReturnValue = stmt.hasReturnValue;
			this.statementType = stmt.statementType;
			this.sqlText = stmt.sqlText;
			this.resultSetConcurrency = stmt.resultSetConcurrency;
			this.parameters = CacheParameter.cloneParameters( stmt.ServerParameters );
			this.additionalParameterInfo = stmt.additionalParameterInfo.cloneMe();
			this.hasNamedParameters = stmt.hasNamedParameters;
		}
	}

	internal sealed class CachedPrepare : CachedSQL
	{
		internal int				serverCursorNumber;
		internal CacheCommand		ownedBy;
		internal ArrayList			columns;
		internal bool				multipleResultSets;
		internal InterSystems.Data.CacheTypes.QueryRuntimeMode queryruntimemode;

		internal CachedPrepare( CacheCommand stmt, bool setOwner ) : base( stmt )
		{
			this.serverCursorNumber = stmt.serverCursorNumber;
			if( setOwner )
				this.ownedBy = stmt;
			else
				this.ownedBy = null;
			this.columns = Column.cloneColumns(stmt.columns);
			this.queryruntimemode = stmt.Connection.ConnectionParams.queryruntimemode;
			this.multipleResultSets = stmt.multipleResultSets;
		}

		public bool matches( CacheCommand stmt )
		{
			if( 
				stmt.sqlText.Equals( this.sqlText ) && 
				CacheCommand.compareParInfoString( this.additionalParameterInfo, stmt.additionalParameterInfo ) && 
				stmt.Connection.ConnectionParams.queryruntimemode == this.queryruntimemode
			)
			{ 
				this.refCount++; 

				return true; 
			}
			return false;
		}
	}
}
