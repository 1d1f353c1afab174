/*
 * Three sealed builders extend SqlBuilder, one each for SQLite, MySQL and Oracle, and they follow
 * the same pattern. Each constructor gives the base class a dialect object, which is null for
 * SQLite. It then installs a clone of the matching RebuildOptions preset. GetDialect returns a
 * name constant from SqlBuilder. Clone creates a new instance through the no-arg constructor.
 */
using System;
using EvdeFen.Sql;

namespace MetadataCache {

  /// <summary>
  /// The SqlBuilder class for the sqlite dialect.
  /// </summary>
  internal sealed class SqliteSqlBuilder : SqlBuilder {

    /// <summary>
    /// Default no-arg constructor.
    /// </summary> 
    public SqliteSqlBuilder()
      : base(null) {
      // The base receives null here instead of a dialect object. The options come from a clone of
      // the SQLite preset, not the shared preset itself.
      SetBuildOptions(RebuildOptions.SQLite.Clone());
    }

    /// <summary>
    /// Returns a string representing the builder's dialect.
    /// </summary> 
    override public String GetDialect() {
      // This returns DEFAULT_DIALECT rather than a constant named for SQLite.
      String name = SqlBuilder.DEFAULT_DIALECT;
      return name;
    } // GetDialect

    /// <summary>
    /// Creates a clone of the builder.
    /// </summary>
    override public SqlBuilder Clone() {
      // Nothing from this instance carries over, because the copy reruns the constructor. Any
      // options changed on this builder are reset to the preset in the copy.
      SqlBuilder builder = new SqliteSqlBuilder();
      return builder;
    } // Clone
  } // SqliteSqlBuilder

  /// <summary>
  /// The SqlBuilder class for the MySQL dialect.
  /// </summary>
  internal sealed class MySqlSqlBuilder : SqlBuilder {

    /// <summary>
    /// Default no-arg constructor.
    /// </summary> 
    public MySqlSqlBuilder()
      : base(new MySQLDialect()) {
      SetBuildOptions(RebuildOptions.MySQL.Clone());
    }

    /// <summary>
    /// Returns a string representing the builder's dialect.
    /// </summary> 
    override public String GetDialect() {
      String name = SqlBuilder.MYSQL_DIALECT;
      return name;
    } // GetDialect

    /// <summary>
    /// Creates a clone of the builder.
    /// </summary>
    override public SqlBuilder Clone() {
      SqlBuilder builder = new MySqlSqlBuilder();
      return builder;
    } // Clone
  } // MySqlSqlBuilder

  /// <summary>
  /// The SqlBuilder class for the Oracle dialect.
  /// </summary>
  internal sealed class OracleSqlBuilder : SqlBuilder {

    /// <summary>
    /// Default no-arg constructor.
    /// </summary> 
    public OracleSqlBuilder()
      : base(new OracleDialect()) {
      SetBuildOptions(RebuildOptions.Oracle.Clone());
    }

    /// <summary>
    /// Returns a string representing the builder's dialect.
    /// </summary> 
    override public String GetDialect() {
      String name = SqlBuilder.ORACLE_DIALECT;
      return name;
    } // GetDialect

    /// <summary>
    /// Creates a clone of the builder.
    /// </summary>
    override public SqlBuilder Clone() {
      // Like the other builders, the copy starts from the Oracle preset, not this builder's
      // current options.
      SqlBuilder builder = new OracleSqlBuilder();
      return builder;
    } // Clone
  } // OracleSqlBuilder
} // MetadataCache
