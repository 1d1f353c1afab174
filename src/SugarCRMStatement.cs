/*
 * Runs a query in one of three ways: DirectQuery gathers rows into a RowResultSet, while
 * PagedQuery and StreamQuery drain them from a ResultPath after setting it up. Each query kind
 * resolves its source in a similar order: a procedure returned by s() first, then a script file,
 * then schema text looked up by file name, and it reports an invalid object name when none of
 * these applies. QueryExecutionContext builds the procedure context for every request. It creates
 * its engine and schema lazily under one lock and loads the statement with the connection, the
 * query, the parameters and an @x-http-method header. PagedQuery limits concurrent reads with
 * static semaphores keyed by user connection and query id, plus per-connection IteratorSlots; it
 * takes them at the start of Execute and returns them in GetResults, so Execute has to run before
 * GetResults. QueryRequest carries the inputs for one call, and KeyValueComparer orders keys by a
 * stored rank.
 */
namespace MetadataCache {
using EvdeFen;
using EvdeFen.Sql;
using System;
using Pid = MetadataCache.DataAccessProvider;

/// <summary>
/// Fills a fresh RowResultSet during Execute and returns its rows from GetResults, so GetResults only has
/// content after Execute has run.
/// </summary>
internal sealed class DirectQuery : QueryBase {
private RowResultSet resultSet;
public DirectQuery(QueryExecutionContext context, QueryRequest request): base(context, request)               { 
                                            }
public override void Execute() {
// When s() yields a procedure, it runs through Run on the context bound to resultSet, and no file
// or schema lookup happens.
IProcedure procedure = s();
this.resultSet = new RowResultSet();
SchemaStore schema = this.W.GetSchema();
// CreateRequest attaches a result set to the statement through a ResultSink wrapper only when it is
// non-null; the paged and streamed queries pass null here.
IProcedureContext procedureContext = this.W.CreateRequest(f, this.resultSet);
if (procedure != null) {
procedureContext.Run(procedure);
return;
}
// Without a procedure, the source data is cast to string, so a non-string value throws
// InvalidCastException here.
string sourceName = (string)f.GetSourceData();
string basePath = connection.ResolveFolder(connection.GetLocation(), false);
string fileName = StringHelper.E(procedureContext, sourceName);
string displayName = StringHelper.Z(sourceName);
string scriptPath = StringHelper.b(basePath, fileName);
// Lookup order: a script at scriptPath, derived from basePath and fileName, wins when
// StringHelper.I accepts it; otherwise the schema text stored under fileName is tried, and when
// StringHelper.IsNullOrEmpty accepts that text the name is reported as invalid.
if (StringHelper.I(scriptPath)) {
procedureContext.Run(scriptPath);
} else {
string schemaText = schema.h(fileName);
if (StringHelper.IsNullOrEmpty(schemaText)) {
string objectName = displayName;
string catalog = connection.GetCatalogName();
// Example: catalog "main" and displayName "Accounts" give "main.Accounts"; a null or empty catalog
// leaves the bare name.
if (catalog != null && catalog.Length > 0) {
objectName = catalog + "." + objectName;
}
// Nothing is thrown at this point: the message goes to connection.SetState with code 2, Execute ends without
// loading anything, and GetResults still returns a list.
connection.SetState((Messages.Format("Invalid object name '{0}'.", objectName)), 2);
} else {
LoadSchema(procedureContext, schemaText, fileName, basePath);
}
}
}
/// <summary>
/// A null row list from the result set is turned into an empty list, so callers always receive a
/// list.
/// </summary>
public override StringList<FieldInfo> GetResults()  { StringList<FieldInfo> rows = this.resultSet.s();
StringList<FieldInfo> results;
if(rows == null)
{
results =  new StringList<FieldInfo>();
}
else{
results = rows;
}
return results;
}
/// <summary>
/// Follows the same steps as QueryExecutionContext.LoadSchema, except that A comes from this
/// query's connection rather than from a passed-in connection wrapper.
/// </summary>
private void LoadSchema(IProcedureContext procedureContext, string schemaText, string fileName, string basePath)  { SchemaScript parser = new  SchemaScript(null);
ProcedureStatement baseStatement = ((StatementContext)procedureContext).L();
baseStatement.Paths().Relative = true;
baseStatement.Paths().BaseFile = connection.GetAssemblyPath();
parser.p(basePath, fileName, schemaText, null, null);
parser.BF(baseStatement);
}
}
/// <summary>
/// Reads rows through a ResultPath while limiting concurrency: Execute takes a semaphore permit and
/// an iterator slot before anything else; both are given back by the finally block in GetResults,
/// or by Execute itself when it throws after taking them.
/// </summary>
internal sealed class PagedQuery : QueryBase {
private PageSource pageSource;
private ResultPath resultPath;
private string queryId;
private int iteratorKey;
public PagedQuery(QueryExecutionContext context, QueryRequest request, PageSource source) : base(context, request) {
pageSource = source;
// A request without a query gets an empty id, so every such request on one user connection shares
// a single semaphore key ending in a bare colon.
if (request.GetQuery() != null) {
queryId = request.GetQuery().GetQueryId();
} else {
queryId = "";
}
}
public override void Execute()  { 
FieldSettings headers = f.GetHeaders();
if(headers == null)
{
headers = new FieldSettings();
}
// Taken first and may block for up to 120 seconds. The slot number is written into headers under
// iterator@key, and those headers are then passed to every ResultPath.Create call below.
iteratorKey = AcquireIterator(connection, queryId, headers);
try
{
IProcedure procedure = s();
SchemaStore schema = W.GetSchema();
IProcedureContext procedureContext = W.CreateRequest(f, null);
if(procedure != null)
{
resultPath = CreateFromSource(procedureContext,procedure,headers,pageSource);
}else{
string sourceName = (string)f.GetSourceData();
// A context of 0, or a source name accepted by StringHelper.I, is handed to ResultPath.Create unchanged; only
// other names go through the script and schema lookup.
if(f.GetContext() == 0 ||  StringHelper.I(sourceName))
{
resultPath = CreateFromSource(procedureContext,sourceName,headers,pageSource);
}else{
string basePath = connection.ResolveFolder(connection.GetLocation(),false);
string fileName = StringHelper.E(procedureContext,sourceName);
// Unlike DirectQuery, the display name is derived with StringHelper.x, which also receives the
// procedure context.
string displayName = StringHelper.x(procedureContext,sourceName);
string scriptPath = StringHelper.b(basePath,fileName);
if( StringHelper.I(scriptPath))
{
resultPath = CreateFromScript(procedureContext,scriptPath,headers);
}else{
string schemaText = schema.h(fileName);
if( StringHelper.IsNullOrEmpty(schemaText))
{
string objectName = displayName;
string catalog = connection.GetCatalogName();
if(catalog != null && catalog.Length > 0)
{
objectName = catalog+"."+objectName;
} connection.SetState(Messages.Format("Invalid object name '{0}'.",objectName),2);
// Returns with resultPath null, so GetResults yields an empty list but still releases the permit
// and the slot.
return;
}else{
resultPath = CreateFromSchema(procedureContext,schemaText,fileName,basePath,headers,pageSource);
}
}}}
if(resultPath != null)
{
resultPath.E(1);
resultPath.p(-1);
if(pageSource is OffsetPageSource)
{
resultPath.u((OffsetPageSource)pageSource);
}
}
} catch (Exception) {
ReleaseIterator(connection,queryId,iteratorKey);
throw;
}
}
/// <summary>
/// Reads rows until v() returns true or s(-1) returns false, adding each w() row. The finally block
/// returns the permit and the slot even when reading throws.
/// </summary>
public override StringList<FieldInfo> GetResults()  { try 
{
StringList<FieldInfo> rows = new  StringList<FieldInfo>();
if(resultPath != null)
{
while(!resultPath.v() && resultPath.s(-1))
{
rows.Add(resultPath.w());
}
}
return rows;
} finally {
ReleaseIterator(connection,queryId,iteratorKey);
}}
/// <summary>
/// Builds the path from a script file: the parser is created with scriptPath and w() is called on
/// it before ResultPath.Create, and no page source is passed, unlike the schema path and the direct-source
/// path.
/// </summary>
private ResultPath CreateFromScript(IProcedureContext procedureContext, string scriptPath, FieldSettings headers)  { 
StatementContext statement = (StatementContext)procedureContext;
ProcedureStatement baseStatement = statement.L();
SchemaScript parser = new  SchemaScript(scriptPath);
baseStatement.Paths().Relative = true;
baseStatement.Paths().BaseFile = connection.GetAssemblyPath();
parser.w();
ResultPath path = ResultPath.Create(statement,parser,null,headers,null,true);
return path;
}
private ResultPath CreateFromSource(IProcedureContext procedureContext, object source, FieldSettings headers, PageSource sourceNode)  { 
StatementContext statement = (StatementContext)procedureContext;
ResultPath path = ResultPath.Create(statement,source,null,headers,sourceNode,true);
return path;
}
private ResultPath CreateFromSchema(IProcedureContext procedureContext, string schemaText, string fileName, string basePath, FieldSettings headers, PageSource sourceNode)  { 
StatementContext statement = (StatementContext)procedureContext;
ProcedureStatement baseStatement = statement.L();
SchemaScript parser = new  SchemaScript(null);
baseStatement.Paths().Relative = true;
baseStatement.Paths().BaseFile = connection.GetAssemblyPath();
parser.p(basePath,fileName,schemaText,null,null);
ResultPath path = ResultPath.Create(statement,parser,null,headers,sourceNode,true);
return path;
}
/// <summary>
/// The value returned becomes both the initial count and the maximum count of a new semaphore.
/// StringHelper.v receives 5 as its second argument, and a ParseException also yields 5.
/// </summary>
private static int GetMaxThreads(IDataConnection connection)  { 
int maxThreads = 5;
string value = connection.GetConnectionProperty("MaxThreads");
try 
{
maxThreads = StringHelper.v(value,5);
} catch (ParseException) {
maxThreads = 5;
}
return maxThreads;
}
/// <summary>
/// A _userconnection property that StringHelper.IsNullOrEmpty accepts throws before any shared table is
/// touched.
/// </summary>
private static int AcquireIterator(IDataConnection connection, string id, FieldSettings headers)  { 
int slot = 0;
System.Threading.Semaphore semaphore = null;
string userConnection = connection.GetConnectionProperty("_userconnection");
if( StringHelper.IsNullOrEmpty(userConnection))
{
throw Messages.ParseError("rsb:pageresult:acquire page","Unknown connection: _userconnection is not defined",new object[]{});
}
// Example: user connection "u1" and query id "q9" give the key "u1:q9".
string semaphoreKey = userConnection+":"+id;
// The check and the insert share one lock, so two threads racing on a new key end up with the same
// semaphore.
lock(semaphores){
if( ! semaphores.ContainsKey(semaphoreKey))
{
int maxThreads = GetMaxThreads(connection);
semaphore = new System.Threading.Semaphore(maxThreads,maxThreads);
semaphores.w(semaphoreKey,semaphore);
}else{
semaphore = semaphores.x(semaphoreKey);
}
}
IteratorSlots slots = null;
// Slots are tracked per user connection, not per query id, so slot numbers are unique across all
// queries on that connection.
lock(iteratorSlots){
if( ! iteratorSlots.ContainsKey(userConnection))
{
slots = new IteratorSlots();
iteratorSlots.w(userConnection,slots);
}else{
slots = iteratorSlots.x(userConnection);
}
}
try 
{
// Waits at most 120000 ms. The wait happens outside both locks, so other threads can still
// register and release while this one blocks.
if( ! semaphore.WaitOne(120000))
{
throw Messages.ParseError("rsb:iterator","Timeout when acquiring iterator semaphore.");
}
} catch (Exception) {
throw Messages.ParseError("rsb:iterator","Failed to acquire iterator semaphore.");
}
// The slot is taken only after a permit is granted, and its number is stored as text, for example
// "0" for the lowest free slot.
slot = slots.Acquire();
headers.A("iterator@key",""+slot);
return slot;
}
/// <summary>
/// Reverses AcquireIterator: it frees the slot when the connection's slot table exists, then
/// returns one permit when the semaphore is still registered. If the key was removed in the
/// meantime, no permit is returned.
/// </summary>
private static void ReleaseIterator(IDataConnection connection, string id, int slot)  { 
System.Threading.Semaphore semaphore = null;
string userConnection = connection.GetConnectionProperty("_userconnection");
string semaphoreKey = userConnection+":"+id;
IteratorSlots slots;
lock(semaphores){
if(semaphores.ContainsKey(semaphoreKey))
{
semaphore = semaphores.x(semaphoreKey);
}
}
lock(iteratorSlots){
if(iteratorSlots.ContainsKey(userConnection))
{
slots = iteratorSlots.x(userConnection);
slots.Release(slot);
}
}
if(semaphore != null)
{
semaphore.Release(1);
}
}
/// <summary>
/// Removes every semaphore whose key starts with the user connection followed by a colon, without
/// releasing it, and resets the slot table of that user connection. A later AcquireIterator
/// on a removed key creates a fresh semaphore with a full count.
/// </summary>
public static void ReleaseAllIterators(IDataConnection connection)  { 
string userConnection = connection.GetConnectionProperty("_userconnection");
lock(semaphores){
KeyEnumerator keys = semaphores.Y();
string key;
while(keys.BP())
{
key = (string)keys.Bd();
if(key.StartsWith(userConnection+":"))
{
semaphores.M(key);
}}
}
lock(iteratorSlots){
KeyEnumerator keys = iteratorSlots.Y();
string key;
IteratorSlots slots;
while(keys.BP())
{
key = (string)keys.Bd();
if(key == userConnection)
{
slots = iteratorSlots.x(key);
slots.Reset();
}}
}
}
/// <summary>
/// Unregisters one semaphore without releasing it; the next AcquireIterator for this key creates a
/// new one with a full count.
/// </summary>
public static void ClearIteratorSemaphore(IDataConnection connection, string id)  { 
string userConnection = connection.GetConnectionProperty("_userconnection");
string semaphoreKey = userConnection+":"+id;
lock(semaphores){
if(semaphores.ContainsKey(semaphoreKey))
{
semaphores.M(semaphoreKey);
}
}
}
/// <summary>
/// Both tables are static, so they are shared by all PagedQuery instances in the process, and each
/// is guarded by locking on the table itself.
/// </summary>
private static EntryMap<string,IteratorSlots> iteratorSlots = new  EntryMap<string,IteratorSlots>();
private static EntryMap<string,System.Threading.Semaphore> semaphores = new  EntryMap<string,System.Threading.Semaphore>();
}
/// <summary>
/// Hands out the lowest free index: true in freeSlots marks an index as free and false marks it as
/// in use.
/// </summary>
internal sealed class IteratorSlots {
private StringList<bool> freeSlots;
private object syncRoot = new object();
public IteratorSlots()               { this.freeSlots = new  StringList<bool>();           
                                            }
/// <summary>
/// Example: with [false, true, false] the scan picks 1 and marks it false; with [false, false]
/// nothing is free, so false is appended and 2 is returned.
/// </summary>
public int Acquire()  { 
int slot = -1;
object lockObject = syncRoot;
lock(lockObject){
int index = 0;
while(index < this.freeSlots.b())
{
if(this.freeSlots.id(index))
{
slot = index;
break;
}
index++;
}
if(slot < 0)
{
this.freeSlots.Add(false);
slot = this.freeSlots.b()-1;
}else{
this.freeSlots.N(slot,false);
}
return slot;
}
}
public void Release(int index)  { 
object lockObject = syncRoot;
lock(lockObject){
// Any index outside the current list throws ParseException; after a Reset the list is empty, so
// every index throws until new slots are acquired.
if(index < 0 || index >= this.freeSlots.b())
{
throw new  ParseException("RSBIterator","Should not happen.");
}
this.freeSlots.N(index,true);
}
}
/// <summary>
/// Replacing the list empties it, so the next Acquire returns 0.
/// </summary>
public void Reset()  { 
object lockObject = syncRoot;
lock(lockObject){
this.freeSlots =  new StringList<bool>();
}
}
}
/// <summary>
/// Uses the same source resolution and path setup as PagedQuery but takes no semaphore or iterator
/// slot, so nothing has to be released after GetResults.
/// </summary>
internal sealed class StreamQuery : QueryBase {
private PageSource pageSource;
private ResultPath resultPath;
public StreamQuery(QueryExecutionContext context, QueryRequest request, PageSource source) : base(context, request) {
pageSource = source;
}
public override void Execute() {
FieldSettings headers = base.f.GetHeaders();
if(headers == null)
{
headers = new FieldSettings();
}
IProcedure procedure = s();
SchemaStore schema = this.W.GetSchema();
IProcedureContext procedureContext = this.W.CreateRequest(base.f, null);
if(procedure != null)
{
this.resultPath = this.CreateFromSource(procedureContext,procedure,headers,pageSource);
}else{
string sourceName = (string)base.f.GetSourceData();
if(base.f.GetContext() == 0 ||  StringHelper.I(sourceName))
{
this.resultPath = this.CreateFromSource(procedureContext,sourceName,headers,pageSource);
}else{
string basePath = connection.ResolveFolder(connection.GetLocation(),false);
string fileName = StringHelper.E(procedureContext,sourceName);
string displayName = StringHelper.x(procedureContext,sourceName);
string scriptPath = StringHelper.b(basePath,fileName);
if( StringHelper.I(scriptPath))
{
this.resultPath = CreateFromScript(procedureContext,scriptPath,headers);
}else{
string schemaText = schema.h(fileName);
if( StringHelper.IsNullOrEmpty(schemaText))
{
string objectName = displayName;
string catalog = connection.GetCatalogName();
if(catalog != null && catalog.Length > 0)
{
objectName = catalog+"."+objectName;
} connection.SetState(Messages.Format("Invalid object name '{0}'.",objectName),2);
return;
}else{
this.resultPath = CreateFromSchema(procedureContext,schemaText,fileName,basePath,headers,pageSource);
}
}}}
if(this.resultPath != null)
{
this.resultPath.E(1);
this.resultPath.p(-1);
if(pageSource is OffsetPageSource)
{
this.resultPath.u((OffsetPageSource)pageSource);
}
}
}
public override StringList<FieldInfo> GetResults() {
StringList<FieldInfo> rows = new StringList<FieldInfo>();
if(this.resultPath != null)
{
while(!this.resultPath.v() && this.resultPath.s(-1))
{
rows.Add(this.resultPath.w());
}
}
return rows;
}
private ResultPath CreateFromScript(IProcedureContext procedureContext, string scriptPath, FieldSettings headers) {
StatementContext statement = (StatementContext)procedureContext;
ProcedureStatement baseStatement = statement.L();
SchemaScript parser = new  SchemaScript(scriptPath);
baseStatement.Paths().Relative = true;
baseStatement.Paths().BaseFile = connection.GetAssemblyPath();
parser.w();
ResultPath path = ResultPath.Create(statement,parser,null,headers,null,true);
return path;
}
private ResultPath CreateFromSource(IProcedureContext procedureContext, object source, FieldSettings headers, PageSource sourceNode) {
StatementContext statement = (StatementContext)procedureContext;
ResultPath path = ResultPath.Create(statement,source,null,headers,sourceNode,true);
return path;
}
private ResultPath CreateFromSchema(IProcedureContext procedureContext, string schemaText, string fileName, string basePath, FieldSettings headers, PageSource sourceNode) {
StatementContext statement = (StatementContext)procedureContext;
ProcedureStatement baseStatement = statement.L();
SchemaScript parser = new  SchemaScript(null);
baseStatement.Paths().Relative = true;
baseStatement.Paths().BaseFile = connection.GetAssemblyPath();
parser.p(basePath,fileName,schemaText,null,null);
ResultPath path = ResultPath.Create(statement,parser,null,headers,sourceNode,true);
return path;
}
}
/// <summary>
/// Lazily builds one engine and one schema per instance, each under syncRoot with a second null
/// check inside the lock, so concurrent first calls create only one of each.
/// </summary>
internal class QueryExecutionContext {
private ProcedureEngine engine;
private SchemaStore schema;
private ConnectionWrapper connection;
private IDataAccess dataAccess;
private object syncRoot = new object();
public QueryExecutionContext(ConnectionWrapper connectionWrapper, IDataAccess access)               { 
connection = connectionWrapper;
dataAccess = access;
                                            }
/// <summary>
/// Only the call that creates the engine takes its context from t() and clears the engine's N;
/// every later call gets its context from D().
/// </summary>
public IProcedureContext CreateRequest(QueryRequest request, RowResultSet resultSet)  { 
IProcedureContext procedureContext = null;
if(this.engine == null)
{
lock(syncRoot){
if(this.engine == null)
{
this.engine = CreateEngine(connection);
procedureContext = this.engine.t();
this.engine.N = null;
}
}
}if(procedureContext == null)
{
procedureContext = this.engine.D();
}
StatementContext statement = (StatementContext)procedureContext;
ProcedureStatement baseStatement = statement.L();
// The named values set next include a clone of the parsed query, the query id (an empty string
// when there is no query), and the logger (null when there is no connection).
baseStatement.P.bha = true;
baseStatement.P.G = true;
SQLQuery sqlQuery = request.GetQuery();
SqlParser parser = (sqlQuery == null)?null:(SqlParser)sqlQuery.GetQuery().Clone();
baseStatement.v("connection",connection);
baseStatement.v("statement",GetParentStatement());
baseStatement.v("dataaccess",dataAccess);
baseStatement.v("query",parser);
baseStatement.v("parameters",request.GetParameters());
baseStatement.v("behavior",request.GetBehaviorFlags());
baseStatement.v("queryid",(sqlQuery == null) ? "" : sqlQuery.GetQueryId());
baseStatement.v("logger",(connection == null)?null:connection.GetLogger());
// Two handlers are registered through ProcedureEngine.Register in this order: a PropertyHandler built on the connection, then an
// ArgumentHandler built from the cloned parser, the parameters and the behavior flags.
ContextHandler[] handlers = new ContextHandler[2];
handlers[0] = new PropertyHandler(GetConnection());
handlers[1] = new ArgumentHandler(parser,request.GetParameters(),request.GetBehaviorFlags());
ProcedureEngine.Register(baseStatement,handlers);
if(resultSet != null)
{
baseStatement.SetSink(new ResultSink(resultSet));
}
FieldSettings headers = request.GetHeaders();
if(headers == null)
{
headers = new FieldSettings();
}
// Maps the method kind to a header: 0 is GET, 1 is POST, 2 is MERGE, 3 is DELETE and 4 is
// GETDELETED. Any other value adds no header, and a null header set is replaced by a new one
// before StatementHeaders.Copy receives it.
switch(request.GetHttpMethodKind())
{
case 0:
headers.A("@x-http-method","GET");
break;
case 1:
headers.A("@x-http-method","POST");
break;
case 2:
headers.A("@x-http-method","MERGE");
break;
case 3:
headers.A("@x-http-method","DELETE");
break;
case 4:
headers.A("@x-http-method","GETDELETED");
break;
}
StatementHeaders.Copy(baseStatement,headers);
return procedureContext;
}
public IDataAccess GetDataAccess()  { 
IDataAccess access = dataAccess;
return access;
}
public ConnectionWrapper GetConnection()  { 
ConnectionWrapper current = connection;
return current;
}
/// <summary>
/// Walks upward from the data access, testing only its ancestors, and returns the nearest one that
/// is a StatementNode. Returns null when there is no data access or no such ancestor.
/// </summary>
public StatementNode GetParentStatement()  { 
EvdeFen.Sql.IDataNode node = GetDataAccess() as EvdeFen.Sql.IDataNode;
if(node != null)
{
while(node.GetParent() != null)
{
node = node.GetParent();
if(node is StatementNode)
{
return (StatementNode)node;
}
}
}return null;
}
/// <summary>
/// The fixed default name is used when multiple schemas are disabled, or when StringHelper.IsNullOrEmpty
/// accepts the connection's schema name. The resolved schema is then kept for the life of this
/// context.
/// </summary>
public SchemaStore GetSchema()  { 
if(this.schema == null)
{
lock(syncRoot){
if(this.schema == null)
{
string schemaName;
if( ! Pid.optionBuilder.GetConfigAsBoolean(DbOptions.SupportsMultipleSchemas))
{
schemaName = "SugarCRM";
}else{
schemaName = GetConnection().GetSchemaName();
if( StringHelper.IsNullOrEmpty(schemaName))
{
schemaName = "SugarCRM";
}}
this.schema = SchemaStore.Get(schemaName);
}
}
}
return this.schema;
}
/// <summary>
/// Uses the same lookup as DirectQuery.Execute but has no procedure branch and reads from the
/// passed wrapper. It returns null instead of the result set when the object name is invalid.
/// </summary>
public RowResultSet CreateResultSet(ConnectionWrapper connectionWrapper, QueryRequest request)  { 
RowResultSet result = new RowResultSet();
SchemaStore currentSchema = GetSchema();
IProcedureContext procedureContext = this.CreateRequest(request, result);
string sourceName = (string)request.GetSourceData();
string basePath = connectionWrapper.ResolveFolder(connectionWrapper.GetLocation(),false);
string fileName = StringHelper.E(procedureContext,sourceName);
string displayName = StringHelper.Z(sourceName);
string scriptPath = StringHelper.b(basePath,fileName);
if( StringHelper.I(scriptPath))
{
procedureContext.Run(scriptPath);
}else{
string schemaText = currentSchema.h(fileName);
if( StringHelper.IsNullOrEmpty(schemaText))
{
string objectName = displayName;
string catalog = connectionWrapper.GetCatalogName();
if(catalog != null && catalog.Length > 0)
{
objectName = catalog+"."+objectName;
} connectionWrapper.SetState(Messages.Format("Invalid object name '{0}'.",objectName),2);
return null;
}
LoadSchema(procedureContext,schemaText,fileName,basePath,connectionWrapper);
}
return result;
}
private static void LoadSchema(IProcedureContext procedureContext, string schemaText, string fileName, string basePath, ConnectionWrapper connectionWrapper)  { 
SchemaScript parser = new  SchemaScript(null);
ProcedureStatement baseStatement = ((StatementContext)procedureContext).L();
baseStatement.Paths().Relative = true;
baseStatement.Paths().BaseFile = connectionWrapper.GetAssemblyPath();
parser.p(basePath,fileName,schemaText,null,null);
parser.BF(baseStatement);
}
/// <summary>
/// Chooses a library folder from the directory derived from GetAssemblyPath(): the directory itself when
/// StringHelper.t with *.dll returns entries, otherwise its bin subfolder under the same test. Any
/// exception is swallowed and leaves libraryPath null, which ProcedureEngine then receives.
/// </summary>
private static ProcedureEngine CreateEngine(ConnectionWrapper connectionWrapper)  { 
string libraryPath = null;
try 
{
string baseDirectory = StringHelper.GetDirectory(connectionWrapper.GetAssemblyPath());
if( ! StringHelper.IsNullOrEmpty(baseDirectory))
{
string binDirectory = StringHelper.b(baseDirectory,"bin");
if(StringHelper.t(baseDirectory,"*.dll").Length != 0)
{
libraryPath = baseDirectory;
} else if( StringHelper.kD(binDirectory) && StringHelper.t(binDirectory,"*.dll").Length != 0)
{
libraryPath = binDirectory;
}
}
} catch (Exception) {
}
return new ProcedureEngine(null,libraryPath,GetEngineSettings());
}
private static EngineSettings GetEngineSettings()  { 
EngineSettings settings = EngineDefaults.Settings();
return settings;
}
}
internal class QueryRequest {
private readonly SQLQuery query;
private readonly QueryParameterCollection parameters;
private readonly int behaviorFlags;
private readonly object sourceData;
private readonly int httpMethodKind;
private readonly SourceKind context;
private readonly FieldSettings headers;
public QueryRequest(SQLQuery query, QueryParameterCollection parameters, int behaviorFlags, object sourceData, int httpMethodKind, SourceKind context, FieldSettings headers)               { 
this.query = query;
this.parameters = parameters;
this.behaviorFlags = behaviorFlags;
this.sourceData = sourceData;
this.httpMethodKind = httpMethodKind;
this.context = context;
this.headers = headers;
                                            }
public SQLQuery GetQuery()  { 
SQLQuery value = query;
return value;
}
public QueryParameterCollection GetParameters()  { 
QueryParameterCollection value = parameters;
return value;
}
public int GetBehaviorFlags()  { 
int value = behaviorFlags;
return value;
}
public object GetSourceData()  { 
object value = sourceData;
return value;
}
public int GetHttpMethodKind()  { 
int value = httpMethodKind;
return value;
}
public SourceKind GetContext()  { 
SourceKind value = context;
return value;
}
public FieldSettings GetHeaders()  { 
FieldSettings value = headers;
return value;
}
}
/// <summary>
/// Orders keys by the int ranks stored in the hashtable, and both keys must be present, because a
/// missing key gives null and unboxing null throws. Example: with ranks a=2 and b=1, b sorts before
/// a.
/// </summary>
internal sealed class KeyValueComparer : FixedOrderComparer<string> {
private System.Collections.Hashtable order = null;
public KeyValueComparer(System.Collections.Hashtable keyOrder) : base(new string[0]) {
foreach(var key in keyOrder.Keys)
{
// Every key in the table is added to R at construction time.
R.Add((string)key);
}
this.order = keyOrder;
}
public override int Compare(string left, string right) {
int leftRank = (int)this.order[left];
int rightRank = (int)this.order[right];
return leftRank>rightRank?1:leftRank<rightRank?-1:0;
}
protected internal override string TransformKey(string key) {
return null;
}
}
}
