/*
 * Wraps ADO.NET behind one interface. DataFactory creates one of four provider classes from a
 * ProviderType and a connection string, or from the static values in DefaultData when none are
 * given. Each provider inherits DefaultProvider, which holds one connection and one reused
 * command. The caller sets CommandText, IsProc and CommandParams, then calls a run method; it
 * opens the connection if it is closed, reloads the command from those properties and lets the
 * subclass add parameters. DefaultControl runs SQL strings produced by IEntity objects, getting a
 * fresh DAO for each statement.
 */
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.OracleClient;
using System.Collections;

namespace ELDELIA.DAO
{
    /// <summary>
    /// DAO的默认数据库类型和连接
    /// </summary>
    public class DefaultData
    {
        /// <summary>
        /// 默认数据库类型(默认为SQLSERVER)
        /// </summary>
        public static ProviderType DAOType = ProviderType.Sql;
        /// <summary>
        /// 默认数据库连接字符串(默认空)
        /// </summary>
        public static string ConnectionString = "";
    }

    #region IDAO层接口
    /// <summary>
    /// IDAO层接口，请先阅读它在类中的实现。在理解IDAO的定义与扩展使用
    /// 建议继承ICommonDAO接口，虽然已有缺省的数据库类型SQL，以免对其它数据库提供DAO支持时导致嵌入DAO代码失效。
    /// </summary>
    public interface ICommonDAO
    {
        /// <summary>
        /// 执行的SQL语句或视图，储存过程名称
        /// </summary>
        string CommandText
        {
            get;
            set;
        }
        /// <summary>
        /// 指定CommandText的类型是否是存储过程
        /// </summary>
        bool IsProc
        {
            get;
            set;
        }
        /// <summary>
        /// 所需SQL语句或储存过程的参数
        /// </summary>
        System.Collections.Hashtable CommandParams
        {
            get;
            set;
        }
        /// <summary>
        /// 打开一个数据库连接
        /// </summary>
        void Open();
        /// <summary>
        /// 关闭一个数据库的连接
        /// </summary>
        void Close();
        /// <summary>
        /// 开始事务
        /// </summary>
        void BeginTrans();
        /// <summary>
        /// 以指定的表名取一个数据表
        /// </summary>
        /// <param name="TableName">指定的表名</param>
        DataTable GetTable(string TableName);
        /// <summary>
        /// 提交事务
        /// </summary>
        void Commit();
        /// <summary>
        /// 回滚事务
        /// </summary>
        void Rollback();
        /// <summary>
        /// 运行非返回结果的SQL语句，如INSERT，UPDATE，DELETE，CREATE TABLE等操作
        /// </summary>
        /// <returns>SQL语句所影响的行数</returns>
        int RunSql();
        /// <summary>
        /// 返回一个IDataReader顺序读取流
        /// </summary>
        /// <returns>一个IDataReader对像</returns>
        IDataReader GetDataReader();
        /// <summary>
        /// 运行SQL语句，返回数据集第一行第一列的值
        /// </summary>
        object GetScalar();
        /// <summary>
        /// 返回一个DataTable
        /// </summary>
        /// <returns>一个DataTable</returns>
        DataTable GetTable();
        /// <summary>
        /// 返回一个DataSet
        /// </summary>
        /// <returns>一个DataSet</returns>
        DataSet GetDataSet();
        /// <summary>
        /// 返回一个以指定的表名为名称的DataSet
        /// </summary>
        /// <param name="TableName">指定的表名</param>
        /// <returns>一个DataSet</returns>
        DataSet GetDataSet(string TableName);
        /// <summary>
        /// 取当前打开的连接(Conn)对像
        /// </summary>
        /// <returns>一个数据连接对像</returns>
        IDbConnection GetConnection();
        /// <summary>
        /// 取当前的命令(cmd)对像
        /// </summary>
        /// <returns>一个命令对像</returns>
        IDbCommand GetCommand();
    }
    #endregion

    #region ProviderType
    /// <summary>
    /// 数据库提供者(默认：Sql)
    /// 本库已支持的数据库：
    /// Sql Server/Oracle/Access/Odbc/
    /// </summary>
    public enum ProviderType
    {
        /// <summary>
        /// Sql is the first member, so it is also default(ProviderType), matching the default kept
        /// in DefaultData.DAOType.
        /// </summary>
        Sql, OleDb, Odbc, Oracle
    }
    #endregion


    #region DataFactory
    /// <summary>
    /// DAO管理器
    /// </summary>
    public class DataFactory
    {
        /// <summary>
        /// The private constructor keeps the class from being created, so only the static GetDao
        /// methods are used.
        /// </summary>
        private DataFactory() { }
        /// <summary>
        /// Builds a new provider on each call, so two returned DAOs never share a connection,
        /// command or transaction. The connection is created here but not opened. A value outside
        /// the four members, such as (ProviderType)7, matches no case and returns null.
        /// </summary>
        public static ICommonDAO GetDao(ProviderType type, string ConnStr)
        {
            ICommonDAO Dao = null;
            switch (type)
            {
                case ProviderType.Sql: Dao = new SqlProvider(ConnStr); break;
                case ProviderType.OleDb: Dao = new OleDbProvider(ConnStr); break;
                case ProviderType.Odbc: Dao = new OdbcProvider(ConnStr); break;
                case ProviderType.Oracle: Dao = new OracleProvider(ConnStr); break;
            }
            return Dao;
        }
        public static ICommonDAO GetDao()
        {
            // DefaultData is read at call time, so changing DAOType or ConnectionString affects
            // later calls but not DAOs already made.
            return GetDao(DefaultData.DAOType, DefaultData.ConnectionString);
        }
    }
    #endregion
    #region DefaultProvider
    /// <summary>
    /// 本库直接支持的默认DAO。使用默认的ado.net提供者，对SQL只作简单的支持。
    /// </summary>
    abstract class DefaultProvider : ICommonDAO
    {
        /// <summary>
        /// 数据连接对像
        /// </summary>
        protected IDbConnection Conn = null;
        /// <summary>
        /// 命令对像
        /// </summary>
        protected IDbCommand Cmd;
        /// <summary>
        /// 执行的SQL语句或视图，储存过程名称(非接口的实现)
        /// </summary>
        private string n_CommandText;
        /// <summary>
        /// 指定CommandText的类型是否是存储过程(非接口的实现)
        /// </summary>
        private bool n_IsProc;
        /// <summary>
        /// 所需SQL语句或储存过程的参数(非接口的实现)
        /// </summary>
        protected Hashtable n_CommandParams;

        /// <summary>
        /// Conn is left null here; each subclass constructor assigns it, and Open needs it set
        /// before any other member runs.
        /// </summary>
        protected DefaultProvider()
        {
        }
        #region ICommonDAO 成员

        /// <summary>
        /// 执行的SQL语句或视图，储存过程名称
        /// </summary>
        public string CommandText
        {
            // Stored as given; FillCmd copies it onto Cmd at the start of every run, so it can be
            // changed between runs on the same DAO.
            get
            {
                return n_CommandText;
            }
            set
            {
                n_CommandText = value;
            }
        }
        /// <summary>
        /// 指定CommandText的类型是否是存储过程
        /// </summary>
        public bool IsProc
        {
            get
            {
                return n_IsProc;
            }
            set
            {
                n_IsProc = value;
            }
        }
        /// <summary>
        /// 所需SQL语句或储存过程的参数
        /// </summary>
        public Hashtable CommandParams
        {
            get
            {
                return n_CommandParams;
            }
            set
            {
                n_CommandParams = value;
            }
        }

        /// <summary>
        /// Subclasses copy n_CommandParams into Cmd.Parameters here. FillCmd calls it only when the
        /// table is non-null, and only after clearing the old parameters.
        /// </summary>
        protected abstract void Fill();
        /// <summary>
        /// Shared preparation for RunSql, GetDataReader, GetScalar and GetDataSet. It makes sure
        /// the connection is open and Cmd exists, then rewrites Cmd from the current properties.
        /// The same Cmd is reused, so each run replaces the previous text, type and parameters
        /// instead of adding to them.
        /// </summary>
        private void FillCmd()
        {
            Open();
            Cmd.CommandText = n_CommandText;
            // With IsProc true, CommandText is taken as a procedure name; otherwise it runs as
            // plain SQL text.
            if (n_IsProc == true)
            {
                Cmd.CommandType = CommandType.StoredProcedure;
            }
            else
            {
                Cmd.CommandType = CommandType.Text;
            }
            // Clearing first keeps parameters from an earlier run from piling up on the reused
            // command; an empty Hashtable leaves the command with none.
            Cmd.Parameters.Clear();
            if (n_CommandParams != null)
            {
                Fill();
            }

        }
        /// <summary>
        /// 打开一个数据库连接
        /// </summary>
        public void Open()
        {
            // Only a Closed connection is opened; any other state skips both steps and keeps the
            // current Cmd. A new command is made on each reopen, so after Close and Open the old
            // Cmd, with any transaction set on it, is replaced.
            if (Conn.State == ConnectionState.Closed)
            {
                Conn.Open();
                Cmd = Conn.CreateCommand();
            }
        }
        /// <summary>
        /// 关闭一个数据库的连接
        /// </summary>
        public void Close()
        {
            // Only an Open connection is closed. Cmd is kept, but the next Open replaces it.
            if (Conn.State == ConnectionState.Open)
            {
                Conn.Close();
            }
        }
        /// <summary>
        /// 开始事务
        /// </summary>
        public void BeginTrans()
        {
            Open();
            // The transaction is kept only on Cmd. Commit and Rollback reach it through
            // Cmd.Transaction, and each later run reuses that Cmd, so runs take part in it while
            // the connection stays open.
            Cmd.Transaction = Conn.BeginTransaction();
        }
        /// <summary>
        /// 以指定的表名取一个数据表
        /// </summary>
        /// <param name="TableName">指定的表名</param>
        public DataTable GetTable(string TableName)
        {
            // Returns the first table of the filled DataSet, so the command must return at least
            // one result set.
            return GetDataSet(TableName).Tables[0];
        }
        /// <summary>
        /// 提交事务
        /// </summary>
        public void Commit()
        {
            // Requires that BeginTrans has run and that the connection has not been reopened
            // since, so that Cmd still carries the transaction.
            Cmd.Transaction.Commit();
        }
        /// <summary>
        /// 回滚事务
        /// </summary>
        public void Rollback()
        {
            Cmd.Transaction.Rollback();
        }
        /// <summary>
        /// 运行非返回结果的SQL语句，如INSERT，UPDATE，DELETE，CREATE TABLE等操作
        /// </summary>
        /// <returns>SQL语句所影响的行数</returns>
        public int RunSql()
        {
            FillCmd();
            // Returns the row count that the provider reports for the statement.
            return Cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// 返回一个IDataReader顺序读取流
        /// </summary>
        /// <returns>一个IDataReader对像</returns>
        public IDataReader GetDataReader()
        {
            FillCmd();
            // The reader reads over the shared connection, so it depends on that connection
            // staying open while rows are read.
            return Cmd.ExecuteReader();
        }
        /// <summary>
        /// 运行SQL语句，返回数据集第一行第一列的值
        /// </summary>
        public object GetScalar()
        {
            FillCmd();
            // Gives the first column of the first row, or null when there are no rows.
            return Cmd.ExecuteScalar();
        }
        /// <summary>
        /// 返回一个DataTable
        /// </summary>
        /// <returns>一个DataTable</returns>
        public DataTable GetTable()
        {
            // Passing null keeps the table name that the adapter assigns by default.
            return GetTable(null);
        }
        /// <summary>
        /// 返回一个DataSet
        /// </summary>
        /// <returns>一个DataSet</returns>
        public DataSet GetDataSet()
        {
            return GetDataSet(null);
        }
        /// <summary>
        /// 返回一个以指定的表名为名称的DataSet
        /// </summary>
        /// <param name="TableName">指定的表名</param>
        /// <returns>一个DataSet</returns>
        public DataSet GetDataSet(string TableName)
        {
            FillCmd();
            // Each subclass returns an empty adapter of its own provider type; the prepared shared
            // Cmd becomes its select command.
            IDbDataAdapter Da = GetNullDataAdapter();
            Da.SelectCommand = Cmd;
            DataSet Ds = new DataSet();
            // The connection is already open, so Fill leaves it open afterwards. Each result set
            // becomes a table in order.
            Da.Fill(Ds);
            // Only the first table is renamed. For example, GetTable("Users") fills the set and
            // sets Tables[0].TableName to "Users", and any later tables keep the adapter's names.
            if (TableName != null)
            {
                Ds.Tables[0].TableName = TableName;
            }
            return Ds;
        }
        abstract protected IDbDataAdapter GetNullDataAdapter();
        /// <summary>
        /// 取当前打开的连接(Conn)对像
        /// </summary>
        /// <returns>一个数据连接对像</returns>
        public IDbConnection GetConnection()
        {
            // Returns the connection in whatever state it is in, without opening it.
            return Conn;
        }
        /// <summary>
        /// 取当前的命令(cmd)对像
        /// </summary>
        /// <returns>一个命令对像</returns>
        public IDbCommand GetCommand()
        {
            // Opening first makes sure Cmd exists; before the first Open it is null.
            Open();
            return Cmd;
        }
        #endregion
    }
    #endregion
    #region Odbc数据提供者
    /// <summary>
    /// Odbc数据提供者
    /// 实际上是ado.net对SQL提供的支持，此代码可以移植到你的DAO中
    /// </summary>
    class OdbcProvider : DefaultProvider
    {
        public OdbcProvider(string ConnStr)
        {
            // The connection is only constructed here; it is opened on first use through Open.
            Conn = new OdbcConnection(ConnStr);
        }
        protected override void Fill()
        {
            // ODBC binds parameters by position, not by name, so the keys are sorted through a
            // SortedList to give a fixed order. For example, keys "b" and "a" are always added as
            // a, then b. The keys must be comparable with one another, such as all strings.
            IDictionaryEnumerator DicEnum = new SortedList(n_CommandParams).GetEnumerator();
            while (DicEnum.MoveNext())
            {
                ((OdbcCommand)Cmd).Parameters.Add(DicEnum.Key.ToString(), DicEnum.Value);
            }
        }

        protected override IDbDataAdapter GetNullDataAdapter()
        {
            return new OdbcDataAdapter();
        }
    }
    #endregion
    #region OleDb数据提供者
    /// <summary>
    /// OleDb数据提供者
    /// 实际上是ado.net对SQL提供的支持，此代码可以移植到你的DAO中
    /// </summary>
    class OleDbProvider : DefaultProvider
    {
        public OleDbProvider(string ConnStr)
        {
            Conn = new OleDbConnection(ConnStr);
        }
        protected override void Fill()
        {
            // Same sorted copy as the ODBC provider, because OleDb also binds parameters by
            // position.
            IDictionaryEnumerator DicEnum = new SortedList(n_CommandParams).GetEnumerator();
            while (DicEnum.MoveNext())
            {
                ((OleDbCommand)Cmd).Parameters.Add(DicEnum.Key.ToString(), DicEnum.Value);
            }
        }

        protected override IDbDataAdapter GetNullDataAdapter()
        {
            return new OleDbDataAdapter();
        }
    }
    #endregion

    #region Oracle数据提供者
    /// <summary>
    /// Oracle数据提供者
    /// 实际上是ado.net对SQL提供的支持，此代码可以移植到你的DAO中
    /// </summary>
    class OracleProvider : DefaultProvider
    {
        public OracleProvider(string ConnStr)
        {
            Conn = new OracleConnection(ConnStr);
        }
        protected override void Fill()
        {
            // The Hashtable is enumerated directly, in no set order. This relies on the Oracle
            // client binding parameters by name, so order does not matter.
            IDictionaryEnumerator DicEnum = n_CommandParams.GetEnumerator();
            while (DicEnum.MoveNext())
            {
                ((OracleCommand)Cmd).Parameters.Add(DicEnum.Key.ToString(), DicEnum.Value);
            }
        }

        protected override IDbDataAdapter GetNullDataAdapter()
        {
            return new OracleDataAdapter();
        }
    }
    #endregion

    #region Sql数据提供者
    /// <summary>
    /// Sql数据提供者
    /// 实际上是ado.net对SQL提供的支持，此代码可以移植到你的DAO中
    /// </summary>
    class SqlProvider : DefaultProvider
    {
        public SqlProvider(string ConnStr)
        {
            Conn = new SqlConnection(ConnStr);
        }
        protected override void Fill()
        {
            // As with Oracle, parameters are added in Hashtable order and matched to the SQL by
            // name.
            IDictionaryEnumerator DicEnum = n_CommandParams.GetEnumerator();
            while (DicEnum.MoveNext())
            {
                ((SqlCommand)Cmd).Parameters.Add(DicEnum.Key.ToString(), DicEnum.Value);
            }
        }

        protected override IDbDataAdapter GetNullDataAdapter()
        {
            return new SqlDataAdapter();
        }
    }
    #endregion
    #region IEntity表对像接口
    /// <summary>
    /// 数据表对像接口
    /// 这个接口需要开发者重写:
    /// 1 实现IEntity(见接口)
    /// </summary>
    public interface IEntity
    {
        /// <summary>
        /// 用一个表的实例取Insert SQL声明
        /// </summary>
        /// <returns>一个SQL声明</returns>
        string GetInsertStr();
        /// <summary>
        /// 用一个表的实例取Update SQL声明
        /// </summary>
        /// <returns>一个SQL声明</returns>
        string GetUpdateStr();
        /// <summary>
        /// 用一个表的实例取Delete SQL声明
        /// </summary>
        /// <returns>一个SQL声明</returns>
        string GetDeleteStr();
        /// <summary>
        /// 取一个表所有记录的SQL声明
        /// </summary>
        /// <returns>一个SQL声明</returns>
        string GetSelectAllStr();
        /// <summary>
        /// 用一个实体对像主键的方式取一个实体对像的SQL声明
        /// </summary>
        /// <param name="PKValue">主键值</param>
        /// <returns>一个SQL声明</returns>
        string GetSelectPKStr(string PKValue);
    }
    #endregion

    #region DefaultControl默认表DAO控制器
    /// <summary>
    /// 默认表的DAO控制类
    /// </summary>
    public abstract class DefaultControl
    {
        public DefaultControl()
        {
        }
        /// <summary>
        /// 数据实体插入
        /// </summary>
        public int Insert(IEntity entity)
        {
            // Insert, Update and Delete all go through Execute and return the affected row count
            // from RunSql.
            return Execute(entity.GetInsertStr());
        }
        /// <summary>
        /// 数据实体更新
        /// </summary>
        public int Update(IEntity entity)
        {
            return Execute(entity.GetUpdateStr());
        }
        /// <summary>
        /// 数据实体删除
        /// </summary>
        public int Delete(IEntity entity)
        {
            return Execute(entity.GetDeleteStr());
        }
        private int Execute(string CmdStr)
        {
            // Each call gets a new DAO built from DefaultData, so these statements share no
            // connection or transaction with other DAOs. CommandParams is never set here, so the
            // entity SQL runs with no parameters.
            ICommonDAO Dao = DataFactory.GetDao();
            Dao.CommandText = CmdStr;
            Dao.Open();
            int c = Dao.RunSql();
            Dao.Close();
            return c;
        }
        /// <summary>
        /// 列出所有数据
        /// </summary>
        public DataTable GetAll(IEntity entity)
        {
            // Uses the entity's select-all SQL with a new default DAO. The returned DataTable is
            // disconnected, so it stays usable after Close.
            ICommonDAO Dao = DataFactory.GetDao();
            Dao.CommandText = entity.GetSelectAllStr();
            Dao.Open();
            DataTable dt = Dao.GetTable();
            Dao.Close();
            return dt;
        }
    }
    #endregion
}
