/*
 * Stores a catalogue as digest-keyed blobs in a per-account SQLite file and serves reads only when
 * the stored server key and root IDs satisfy the caller's scope. Callers check which digests
 * already exist, Stage the missing records in one transaction, then Activate a manifest. Activate
 * checks that every work is present at its exact size, replaces the active set, aliases and
 * metadata together, and then prunes blobs nothing references. OpenValidated opens the scoped
 * cache under a per-path lock and may replace it with a validated copy of an older cache. The
 * manifest reader rejects any server manifest whose works, aliases or chunks are malformed,
 * duplicated, out of range or not fully covered.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed class EmbyDirectoryDatabase
{
    /// <summary>
    /// Holds one lock object per database path, shared by every instance in the process, so two
    /// OpenValidated calls for the same path never migrate at once. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string,object> MigrationLocks = new();
    private readonly string _path;
    public string DatabasePath => _path;

    public EmbyDirectoryDatabase(EmbySession session,long uid,string? root=null)
    {
        // This constructor uses the legacy key, while OpenValidated uses the scoped key, so the
        // two can resolve to different folders.
        _path=Path.Combine(root??DefaultRoot,EmbyPublicCacheIdentity.LegacyKey(session,uid),"catalog.sqlite");
        InitializeWithRecovery();
    }

    static string DefaultRoot=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ObviRel","directory-v1");

    EmbyDirectoryDatabase(string path,bool recover=true)
    {
        // recover is false only for the migration scratch copy, so a corrupt copy throws to its
        // caller instead of having its folder moved aside.
        _path=path;if(recover)InitializeWithRecovery();else Initialize();
    }

    void InitializeWithRecovery()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Codes 11 and 26 are SQLite's corrupt and not-a-database results. Initialize also raises
        // code 11 itself when quick_check fails, so both cases reach this branch.
        try{Initialize();}catch(SqliteException ex) when(ex.SqliteErrorCode is 11 or 26)
        {
            // The whole folder, including any WAL side files, is renamed with a unique suffix
            // rather than deleted, and a fresh empty catalogue is built in its place.
            var corrupt=Path.GetDirectoryName(_path)!+"-corrupt-"+Guid.NewGuid().ToString("N");
            Directory.Move(Path.GetDirectoryName(_path)!,corrupt);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);Initialize();
        }
    }

    SqliteConnection Open()
    {
        // Pooling is off, so each handle really closes on dispose and the file can be copied or
        // moved afterwards. DefaultTimeout limits each command to 2 seconds.
        var b=new SqliteConnectionStringBuilder{DataSource=_path,Pooling=false,DefaultTimeout=2}.ToString();
        var c=new SqliteConnection(b);c.Open();return c;
    }

    static void Execute(SqliteConnection db,string sql,SqliteTransaction? transaction=null,params(string name,object value)[] args)
    {
        using var c=db.CreateCommand();c.CommandText=sql;c.Transaction=transaction;
        foreach(var(n,v)in args)c.Parameters.AddWithValue(n,v);c.ExecuteNonQuery();
    }

    void Initialize()
    {
        using var c=Open();
        // WAL with synchronous FULL makes a commit durable once it returns. Tables are created
        // only if missing, so reopening keeps data. blobs holds bodies by digest, active maps
        // works to digests, aliases maps items to works, blob_aliases links digests to items, and
        // metadata holds the version and scope keys.
        Execute(c,"PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; CREATE TABLE IF NOT EXISTS blobs(digest TEXT PRIMARY KEY,body BLOB NOT NULL); CREATE TABLE IF NOT EXISTS active(work TEXT PRIMARY KEY,digest TEXT NOT NULL); CREATE TABLE IF NOT EXISTS aliases(item TEXT PRIMARY KEY,work TEXT NOT NULL); CREATE TABLE IF NOT EXISTS blob_aliases(digest TEXT NOT NULL,item TEXT NOT NULL,PRIMARY KEY(digest,item)); CREATE TABLE IF NOT EXISTS metadata(key TEXT PRIMARY KEY,value TEXT NOT NULL);");
        using var cmd=c.CreateCommand();cmd.CommandText="PRAGMA quick_check";
        // Any result other than ok is raised as code 11 so that InitializeWithRecovery handles it
        // like a corrupt file.
        if(cmd.ExecuteScalar()?.ToString()!="ok")throw new SqliteException("目录校验失败",11);
    }

    public string Version
    {
        get{using var c=Open();using var cmd=c.CreateCommand();
            // Returns an empty string when no version row exists, which callers treat as a
            // catalogue that was never activated.
            cmd.CommandText="SELECT value FROM metadata WHERE key='version'";return cmd.ExecuteScalar()?.ToString()??"";}
    }

    public bool IsCurrent(string version,EmbyHybridScope scope)
    {
        if(Version!=version)return false;
        using var c=Open();using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT key,value FROM metadata";var m=new Dictionary<string,string>();
        using var r=cmd.ExecuteReader();while(r.Read())m[r.GetString(0)]=r.GetString(1);
        // Missing metadata falls back to an empty server key and no roots before scope.Permits
        // judges it.
        return scope.Permits(m.GetValueOrDefault("serverKey",""),JsonSerializer.Deserialize<string[]>(m.GetValueOrDefault("rootIDs","[]"))??[]);
    }

    public HashSet<string> Existing(IEnumerable<string> digests)
    {
        using var c=Open();using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT 1 FROM blobs WHERE digest=$digest";var p=cmd.Parameters.Add("$digest",SqliteType.Text);
        // Probes one digest at a time with a reused parameter after collapsing duplicates. For
        // input [a, a, b] with only a stored, the result is {a}.
        var result=new HashSet<string>();foreach(var d in digests.Distinct()){p.Value=d;if(cmd.ExecuteScalar()!=null)result.Add(d);}
        return result;
    }

    public void Stage(IEnumerable<EmbyDirectoryRecord> records,CancellationToken token)
    {
        using var c=Open();
        using var t=c.BeginTransaction();
        foreach(var r in records)
        {
            // Each body is rehashed before it is written. A single mismatch throws, and the
            // uncommitted transaction rolls back on dispose, so nothing from this batch is kept.
            token.ThrowIfCancellationRequested();if(EmbyDirectoryCodec.Sha(r.Body)!=r.Digest)throw new InvalidDataException("目录写入摘要不匹配");
            using(var q=c.CreateCommand()){q.Transaction=t;q.CommandText="SELECT body FROM blobs WHERE digest=$digest";q.Parameters.AddWithValue("$digest",r.Digest);
                // A body already stored under the same digest must be byte-identical, because the
                // insert below ignores conflicts and would otherwise quietly keep different
                // content.
                if(q.ExecuteScalar() is byte[] stored&&!stored.AsSpan().SequenceEqual(r.Body))throw new InvalidDataException("内容寻址冲突");}
            Execute(c,"INSERT INTO blobs(digest,body) VALUES($digest,$body) ON CONFLICT(digest) DO NOTHING",t,
                ("$digest",r.Digest),("$body",r.Body));
            // Aliases are deduplicated, and conflicts are ignored, so staging the same record
            // twice changes nothing.
            foreach(var alias in r.Aliases.Distinct())Execute(c,"INSERT INTO blob_aliases(digest,item) VALUES($digest,$item) ON CONFLICT(digest,item) DO NOTHING",t,
                ("$digest",r.Digest),("$item",alias));
        }
        // Checked once more after the loop so that a late cancellation still discards the whole
        // batch.
        token.ThrowIfCancellationRequested();
        t.Commit();
    }

    public void Activate(EmbyDirectoryManifest manifest,string[] roots,CancellationToken token)
    {
        using var c=Open();
        // The complete cover and exact counts are proved before the one-transaction swap.
        using var t=c.BeginTransaction();
        Execute(c,"CREATE TEMP TABLE desired(work TEXT PRIMARY KEY,digest TEXT NOT NULL); CREATE TEMP TABLE desired_aliases(item TEXT PRIMARY KEY,work TEXT NOT NULL);",t);
        foreach(var w in manifest.Works)
        {
            token.ThrowIfCancellationRequested();using(var v=c.CreateCommand()){v.Transaction=t;v.CommandText="SELECT length(body) FROM blobs WHERE digest=$d";v.Parameters.AddWithValue("$d",w.Digest);
                // A missing blob reads as length 0, which never matches a work from Parse because
                // Parse requires at least 1 byte. So both absent and truncated works abort the
                // activation.
                if(Convert.ToInt64(v.ExecuteScalar()??0)!=w.Bytes)throw new InvalidDataException("目录尚未下载完整");}
            Execute(c,"INSERT INTO desired VALUES($w,$d)",t,("$w",w.Id),("$d",w.Digest));
            // Aliases come from what Stage recorded for the digest, not from the manifest's item
            // list. item is the key of desired_aliases, so an item linked to two works throws.
            Execute(c,"INSERT INTO desired_aliases SELECT item,$w FROM blob_aliases WHERE digest=$d",t,("$w",w.Id),("$d",w.Digest));
        }
        using(var collection=c.CreateCommand()){collection.Transaction=t;collection.CommandText="SELECT count(*) FROM desired_aliases";
            // The alias total must equal resourceCount exactly. For example, works with 2, 1 and 4
            // staged items pass only when resourceCount is 7.
            if(Convert.ToInt64(collection.ExecuteScalar())!=manifest.ResourceCount)throw new InvalidDataException("目录媒体集合不完整");}
        // Active, aliases and metadata are replaced in the same transaction, so readers see either
        // the whole old catalogue or the whole new one.
        Execute(c,"DELETE FROM active; INSERT INTO active SELECT * FROM desired; DELETE FROM aliases; INSERT INTO aliases SELECT * FROM desired_aliases; DELETE FROM metadata;",t);
        var values=new Dictionary<string,string>{["schema"]="1",["version"]=manifest.Version,["revision"]=manifest.Revision,["serverKey"]=manifest.ServerKey,["rootIDs"]=JsonSerializer.Serialize(roots)};
        foreach(var v in values)Execute(c,"INSERT INTO metadata VALUES($k,$v)",t,("$k",v.Key),("$v",v.Value));
        // Blobs and alias links whose digest is no longer active are deleted, including staged
        // ones this manifest does not name.
        Execute(c,"DELETE FROM blobs WHERE digest NOT IN(SELECT digest FROM active); DELETE FROM blob_aliases WHERE digest NOT IN(SELECT digest FROM active)",t);
        token.ThrowIfCancellationRequested();t.Commit();
    }

    public (byte[] body,string work,string digest)? Read(string itemOrWork,EmbyHybridScope scope)
    {
        using var c=Open();
        using(var metaCmd=c.CreateCommand())
        {
            metaCmd.CommandText="SELECT key,value FROM metadata";var m=new Dictionary<string,string>();
            using(var metaReader=metaCmd.ExecuteReader())while(metaReader.Read())m[metaReader.GetString(0)]=metaReader.GetString(1);
            if(!scope.Permits(m.GetValueOrDefault("serverKey",""),JsonSerializer.Deserialize<string[]>(m.GetValueOrDefault("rootIDs","[]"))??[]))return null;
        }
        using var cmd=c.CreateCommand();
        // Matches either a work ID directly or an item ID through aliases, and LIMIT 1 keeps a
        // single row.
        cmd.CommandText="SELECT b.body,a.work,a.digest FROM active a JOIN blobs b ON b.digest=a.digest WHERE a.work=$id OR a.work=(SELECT work FROM aliases WHERE item=$id) LIMIT 1";
        cmd.Parameters.AddWithValue("$id",itemOrWork);
        using var r=cmd.ExecuteReader();if(!r.Read())return null;
        // Each read rehashes the body and rejects anything over 8,388,608 bytes (8 MiB), the same
        // ceiling Parse sets for a work, so corruption on disk surfaces as an exception instead of
        // wrong data.
        var body=(byte[])r[0];if(body.Length>EmbyDirectoryCodec.BodyLimit||EmbyDirectoryCodec.Sha(body)!=r.GetString(2))throw new InvalidDataException("本地目录损坏");
        return(body,r.GetString(1),r.GetString(2));
    }

    /// <summary>
    /// TRUNCATE folds the WAL into the main file and empties it, so the .sqlite file alone holds
    /// every commit.
    /// </summary>
    public void Checkpoint(){using var c=Open();Execute(c,"PRAGMA wal_checkpoint(TRUNCATE)");}

    public static EmbyDirectoryDatabase OpenValidated(EmbySession session,long uid,EmbyHybridScope scope,IEnumerable<string> routes,string? root=null,CancellationToken token=default,IEnumerable<string>? legacyTokens=null)
    {
        root??=DefaultRoot;
        var path=Path.Combine(root,EmbyPublicCacheIdentity.Key(session,uid,scope),"catalog.sqlite");
        lock(MigrationLocks.GetOrAdd(path,_=>new()))
        {
            token.ThrowIfCancellationRequested();
            var target=new EmbyDirectoryDatabase(path);
            // A target that already has a version and permits the scope is returned as it is,
            // without looking at older caches.
            if(target.Version.Length>0&&target.IsCurrent(target.Version,scope))return target;
            foreach(var old in EmbyPublicCacheIdentity.Candidates(session,routes,legacyTokens))
            {
                token.ThrowIfCancellationRequested();var oldPath=Path.Combine(root,EmbyPublicCacheIdentity.LegacyKey(old,uid),"catalog.sqlite");if(!File.Exists(oldPath))continue;
                // The scratch copy is made beside the target so that the final move stays within
                // one folder.
                var scratch=Path.Combine(Path.GetDirectoryName(path)!,"migration-"+Guid.NewGuid().ToString("N")+".sqlite");
                try
                {
                    // Both unpooled handles close before compatibility validation and before either path changes ownership.
                    using(var source=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=oldPath,Mode=SqliteOpenMode.ReadOnly,Pooling=false}.ToString()))
                    using(var copy=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=scratch,Pooling=false}.ToString()))
                    {source.Open();copy.Open();source.BackupDatabase(copy);}
                    // Opened without recovery, so a corrupt copy throws into the catch and the
                    // next candidate is tried. A copy with no version or the wrong scope is also
                    // skipped.
                    var migrated=new EmbyDirectoryDatabase(scratch,false);
                    if(migrated.Version.Length==0||!migrated.IsCurrent(migrated.Version,scope))continue;
                    // Contents are verified, then both WALs are folded into their main files
                    // before any file is copied or replaced.
                    migrated.ValidateCommitted(token);migrated.Checkpoint();token.ThrowIfCancellationRequested();target.Checkpoint();
                    // An existing target is first copied aside under a unique name.
                    if(File.Exists(path))File.Copy(path,path+".before-migration-"+Guid.NewGuid().ToString("N"));
                    // Returns a new instance over the replaced file, which runs recovery and
                    // quick_check again.
                    File.Move(scratch,path,true);return new(path);
                }
                catch(Exception ex) when(ex is SqliteException or IOException or JsonException or InvalidDataException or UnauthorizedAccessException){}
                finally
                {
                    // A scratch copy that was not moved into place is removed with its side files.
                    foreach(var f in new[]{scratch,scratch+"-wal",scratch+"-shm"})try{File.Delete(f);}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){}
                }
            }
            // If no candidate passes, the target is returned, possibly empty.
            return target;
        }
    }

    /// <summary>
    /// Checks a migrated copy: every active work needs a blob no larger than 8 MiB whose hash
    /// matches, and every alias must point to an active work.
    /// </summary>
    void ValidateCommitted(CancellationToken token)
    {
        using var c=Open();
        using(var byDigest=c.CreateCommand())
        {
            byDigest.CommandText="SELECT b.body,a.digest FROM active a LEFT JOIN blobs b ON b.digest=a.digest";
            using var reader=byDigest.ExecuteReader();
            while(reader.Read())
            {
                token.ThrowIfCancellationRequested();if(reader.IsDBNull(0))throw new InvalidDataException("旧库作品缺失");
                var body=(byte[])reader[0];if(body.Length>EmbyDirectoryCodec.BodyLimit||EmbyDirectoryCodec.Sha(body)!=reader.GetString(1))throw new InvalidDataException("旧库作品损坏");
            }
        }
        using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT count(*) FROM aliases x LEFT JOIN active a ON a.work=x.work WHERE a.work IS NULL";
        if(Convert.ToInt64(cmd.ExecuteScalar())!=0)throw new InvalidDataException("旧库别名损坏");
        // Together the two EXCEPT counts prove that aliases equal the item-work pairs implied by
        // the active digests. The first finds missing pairs, and the second finds stored aliases
        // with no link behind them.
        cmd.CommandText="SELECT count(*) FROM (SELECT x.item,a.work FROM active a JOIN blob_aliases x ON x.digest=a.digest EXCEPT SELECT item,work FROM aliases)";
        if(Convert.ToInt64(cmd.ExecuteScalar())!=0)throw new InvalidDataException("旧库别名不完整");
        cmd.CommandText="SELECT count(*) FROM (SELECT item,work FROM aliases EXCEPT SELECT x.item,a.work FROM active a JOIN blob_aliases x ON x.digest=a.digest)";
        if(Convert.ToInt64(cmd.ExecuteScalar())!=0)throw new InvalidDataException("旧库别名不匹配");
    }
}

public static class EmbyDirectoryManifestReader
{
    public static EmbyDirectoryManifest Parse(JsonElement raw,EmbyHybridScope scope,IEnumerable<string> allowedParents)
    {
        // Accepts only schema 1 with the gzip codec, the caller's own server key and an
        // unrestricted scope. fallbackWorkIDs must be an empty array, so every work must come from
        // chunks.
        if(JsonData.Number(raw,"schemaVersion")!=1||JsonData.Text(raw,"codec")!="gzip"||JsonData.Text(raw,"serverKey")!=scope.ServerKey||!scope.Unrestricted
           ||!EmbyHybridData.IsHexDigest(JsonData.Text(raw,"version"))||JsonData.Get(raw,"works") is not{ValueKind:JsonValueKind.Array}
           || JsonData.Get(raw,"chunks") is not{ValueKind:JsonValueKind.Array}||JsonData.Get(raw,"fallbackWorkIDs") is not{ValueKind:JsonValueKind.Array}||JsonData.Array(raw,"fallbackWorkIDs").Length!=0)throw new InvalidDataException("目录清单无效或覆盖不完整");
        var allowed=allowedParents.ToHashSet(StringComparer.Ordinal);var seen=new HashSet<string>();var aliases=new HashSet<string>();
        // Types are checked before mapping, because the mapping below would turn a null string
        // into an empty one.
        foreach(var w in JsonData.Array(raw,"works"))if(JsonData.Get(w,"id") is not{ValueKind:JsonValueKind.String}||JsonData.Array(w,"itemIDs").Any(id=>id.ValueKind!=JsonValueKind.String))throw new InvalidDataException("目录 ID 必须为字符串");
        // checked makes a byte count beyond int range throw instead of wrapping around.
        var works=JsonData.Array(raw,"works").Select(w=>new EmbyDirectoryWork(JsonData.Text(w,"id"),JsonData.Text(w,"digest"),JsonData.Array(w,"itemIDs").Select(i=>i.GetString()??"").ToArray(),checked((int)JsonData.Number(w,"bytes")))).ToArray();
        if(works.Length>100000)throw new InvalidDataException("目录作品过多");
        // Each work needs a unique ID of 1 to 1024 characters, a valid digest, a size from 1 byte
        // to 8 MiB and at least one item. Every item must be in allowedParents and belong to only
        // one work.
        foreach(var w in works)if(w.Id.Length is<1or>1024||!seen.Add(w.Id)||!EmbyHybridData.IsHexDigest(w.Digest)||w.Bytes is<1or>EmbyDirectoryCodec.BodyLimit||w.ItemIds.Length==0||w.ItemIds.Any(id=>!allowed.Contains(id)||!aliases.Add(id)))throw new InvalidDataException("目录身份、大小或权限冲突");
        var chunks=JsonData.Array(raw,"chunks").Select(c=>new EmbyDirectoryChunk(JsonData.Text(c,"id"),JsonData.Text(c,"sha256"),checked((int)JsonData.Number(c,"bytes")),checked((int)JsonData.Number(c,"rawBytes")),JsonData.Array(c,"workIDs").Select(i=>i.GetString()??"").ToArray())).ToArray();
        var covered=new HashSet<string>();
        var chunkIds=new HashSet<string>();
        // Chunks need unique non-empty IDs, a valid hash, at most 8 MiB compressed and 32 MiB raw,
        // and known works that appear in no other chunk.
        foreach(var c in chunks)if(c.Id.Length==0||!chunkIds.Add(c.Id)||!EmbyHybridData.IsHexDigest(c.Sha256)||c.Bytes is<1or>EmbyDirectoryCodec.CompressedLimit||c.RawBytes is<1or>EmbyDirectoryCodec.RawLimit||c.WorkIds.Length==0||c.WorkIds.Any(id=>!seen.Contains(id)||!covered.Add(id)))throw new InvalidDataException("目录分片清单无效");
        // Since no work can appear in two chunks, set equality means every work is in exactly one
        // chunk.
        if(!covered.SetEquals(seen))throw new InvalidDataException("目录分片缺失");
        return new(scope.ServerKey,JsonData.Text(raw,"version"),JsonData.Text(raw,"revision"),works,chunks,JsonData.Number(raw,"resourceCount"));
    }
}
