/*
 * Reads one or more support ZIP packages, checks each against its manifest, and turns the
 * collected log and event records into a SupportAnalysis plus a Markdown summary in Russian.
 * Analyze resets the instance state and passes each package to ReadArchive. ReadArchive recurses
 * into component prefixes and nested ZIPs, checks declared hashes and sizes through a
 * length-checked stream, and passes log lines to ParseLine. Findings collect in a shared issue
 * list and two integrity flags. Once every package is read, Analyze orders the events, checks
 * sequences and cross-references, and derives an outcome for each attempt. Summary and
 * NextQuestions only read a finished SupportAnalysis.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelroTro.Diagnostics.Runtime;

public sealed partial class SupportPackageAnalyzer
{
    /// <summary>
    /// 512 MiB (512 × 2^20) of declared uncompressed size, summed over every entry of every package
    /// in one Analyze call.
    /// </summary>
    public const long MaxExpandedBytes = 536870912;
    /// <summary>
    /// Counted across all top-level archives, including nested ZIPs, for the whole Analyze call,
    /// not per package.
    /// </summary>
    public const int MaxEntries = 4096;
    public const int MaxEvents = 100000;
    /// <summary>
    /// Issues and events are shared by every package in one call and cleared only at the start of
    /// Analyze.
    /// </summary>
    private readonly List<SupportIssue> _issues=new();
    private readonly List<SupportEvent> _events=new();
    private readonly Dictionary<string,string> _seenEvents=new(StringComparer.Ordinal);
    /// <summary>
    /// Conflict keys have the form "runId/eventId". Role and expected-source keys have the form
    /// "run:role", and their difference becomes MissingSources.
    /// </summary>
    private readonly HashSet<string> _conflicts=new(StringComparer.Ordinal), _roles=new(StringComparer.Ordinal), _expected=new(StringComparer.Ordinal);
    /// <summary>
    /// Maps packageId to the canonical hash of the manifest that first claimed it, so a repeated id
    /// can be told apart from a conflicting one.
    /// </summary>
    private readonly Dictionary<string,string> _packages=new(StringComparer.Ordinal);
    /// <summary>
    /// _badIntegrity outranks _unverified when the integrity verdict is chosen. Either flag stays
    /// set for the rest of the call once raised.
    /// </summary>
    private long _bytes; private int _entries; private bool _badIntegrity, _unverified;

    /// <summary>
    /// Uses instance fields as scratch state, so each call begins by clearing everything the
    /// previous call left behind.
    /// </summary>
    public SupportAnalysis Analyze(IEnumerable<string> packages)
    {
        _issues.Clear(); _events.Clear(); _seenEvents.Clear(); _conflicts.Clear(); _packages.Clear(); _roles.Clear(); _expected.Clear();
        _bytes=0; _entries=0; _badIntegrity=false; _unverified=false;
        // Ordinal sorting makes the processing order, and therefore which package first claims a
        // packageId, independent of the caller's enumeration order.
        var paths=packages.OrderBy(p=>p,StringComparer.Ordinal).ToArray();
        // With no packages at all nothing can be verified, so the verdict becomes UNVERIFIABLE
        // rather than VERIFIED_DECLARED_ENTRIES.
        if(paths.Length==0) _unverified=true;
        foreach(var path in paths)
        {
            // Only the file name is used as the source label. Any listed exception, including
            // OverflowException from the checked byte total and the limit exceptions from
            // ReadArchive, marks the package unreadable. Events and issues it produced before
            // failing are kept.
            try{using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);using var archive=new ZipArchive(stream,ZipArchiveMode.Read);ReadArchive(archive,Path.GetFileName(path),0);}
            catch(Exception ex) when(ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException or InvalidOperationException or OverflowException){_badIntegrity=true;Issue("package.unreadable",Path.GetFileName(path),ex.GetType().Name);}
        }
        // Events without a sequence sort after all sequenced events of their run, and eventId
        // breaks ties, so the order is deterministic.
        var events=_events.OrderBy(e=>e.RunId,StringComparer.Ordinal).ThenBy(e=>e.Sequence??long.MaxValue).ThenBy(e=>e.EventId,StringComparer.Ordinal).ToArray();
        foreach(var run in events.GroupBy(e=>e.RunId))
        {
            var sequences=run.Where(e=>e.Sequence.HasValue).ToArray();
            // A sequence value shared by several events of one run gets one issue per value, not
            // one per event.
            foreach(var g in sequences.GroupBy(e=>e.Sequence).Where(g=>g.Count()>1))Issue("sequence.ambiguous",run.Key,$"Sequence {g.Key} has multiple events.");
            // A sequence is an ordering value, not proof of continuity. Retention,
            // pruning, privacy filtering or export failures would otherwise be
            // invisible, so a scoped gap is reported as an explicit limit.
            for(var i=1;i<sequences.Length;i++)
            {
                // The sequenced events are already sorted, so neighbours can be compared. For
                // sequences 4, 5, 7, the step at i=2 expects 6, sees 7 and reports a gap. A
                // duplicate such as 5, 5 does not count as a gap.
                var expected=sequences[i-1].Sequence+1;
                if(sequences[i].Sequence is long actual && expected is long next && actual>next)
                {
                    Issue("sequence.gaps",run.Key,"Non-contiguous scoped sequence; filtering/loss/rotation unresolved.");
                    // One gap issue per run is enough to mark the run as non-contiguous, so the
                    // scan stops there.
                    break;
                }
            }
        }
        // Cause references resolve only against events in the same run and session. Events from
        // "unknown:" runs and run/event pairs recorded as conflicting are left out, so a reference
        // to them stays unresolved.
        var known=events.Where(e=>e.EventId is not null&&!e.RunId.StartsWith("unknown:",StringComparison.Ordinal)&&!_conflicts.Contains(e.RunId+"/"+e.EventId)).Select(e=>(e.RunId,e.SessionId,e.EventId)).ToHashSet();
        // Action identifiers are always qualified by their run and OS session.
        // Legacy unknown run/session sources are tracked above, but a hollow
        // scope must not resolve an action that was observed elsewhere.
        var knownActions=events.Where(e=>e.ActionId is not null&&IsCommand(e)&&!e.RunId.StartsWith("unknown:",StringComparison.Ordinal)&&(e.EventId is null||!_conflicts.Contains(e.RunId+"/"+e.EventId))).Select(e=>(e.RunId,e.SessionId,e.ActionId)).ToHashSet();
        // Each reference is checked against the sets built above and is reported with the
        // referring record's file and line.
        foreach(var e in events)
        {
            // Distinct makes a record that names the same id as both first failure and cause
            // report it once.
            foreach(var eventRef in new[]{e.FirstFailureEventId,e.CauseEventId}.OfType<string>().Distinct(StringComparer.Ordinal)) if(!known.Contains((e.RunId,e.SessionId,eventRef)))Issue("cause.unresolved",e.Source+":"+e.Line,eventRef);
            if(e.CausedByActionId is not null&&!knownActions.Contains((e.RunId,e.SessionId,e.CausedByActionId)))Issue("action.unresolved",e.Source+":"+e.Line,e.CausedByActionId);
        }
        // An attempt is identified by run, session and attemptId together. The same attemptId seen
        // in two sessions yields two separate attempts.
        var attempts=events.Where(e=>!string.IsNullOrWhiteSpace(e.AttemptId)).GroupBy(e=>(e.RunId,e.SessionId,AttemptId:e.AttemptId!)).Select(g=>
        {
            // The first failure in sorted order becomes FirstFailureEventId. Cancellation and
            // completion use the last matching event.
            var values=g.ToArray(); var fail=values.FirstOrDefault(IsFailure);
            var cancelled=values.LastOrDefault(e=>e.Name=="job.cancelled"||e.Name=="operation.cancelled");
            var completed=values.LastOrDefault(IsCompletion);
            // Cancellation is terminal evidence distinct from a transport/API
            // failure.
            var state=values.Any(e=>e.EventId is not null&&_conflicts.Contains(e.RunId+"/"+e.EventId))?"ambiguous":fail is not null?"failed":cancelled is not null?"cancelled":completed is not null?"completed":"interrupted_or_unknown";
            // JobId is the first non-null value. LastSuccessfulStage comes from the last event
            // that carries one. Sources keeps every contributing file:line in order.
            return new SupportAttempt(g.Key.RunId,g.Key.SessionId,values.Select(v=>v.JobId).FirstOrDefault(v=>v is not null),g.Key.AttemptId,values.Select(v=>v.ChannelId).OfType<string>().Distinct(StringComparer.Ordinal).ToArray(),state,values.LastOrDefault(v=>v.LastSuccessfulStage is not null)?.LastSuccessfulStage,fail?.EventId,values.Select(v=>v.Source+":"+v.Line).ToArray());
        }).ToArray();
        // Roles that some manifest expected but no package supplied. For example, "s1:gateway" is
        // expected by default but only "s1:engineer" was seen.
        var missing=_expected.Except(_roles).OrderBy(x=>x,StringComparer.Ordinal).ToArray();
        foreach(var role in missing)Issue("source.missing",role,"Not present in supplied set; not a proven functional failure.");
        // The completeness verdict is fixed at PARTIAL_OR_UNPROVEN. Only the integrity verdict
        // depends on what was read.
        return new SupportAnalysis(_badIntegrity?"MISMATCH_OR_UNREADABLE":_unverified?"UNVERIFIABLE":"VERIFIED_DECLARED_ENTRIES","PARTIAL_OR_UNPROVEN",missing,_issues.ToArray(),events,attempts,"Within run: sequence. Across runs: no total causal order asserted; UTC is reported, not corrected.");
    }

    /// <summary>
    /// Called three ways: with an empty prefix for a top-level or nested ZIP, or with a component
    /// prefix for the same archive object. Depth counts both kinds of descent.
    /// </summary>
    private void ReadArchive(ZipArchive archive,string source,int depth,string prefix="")
    {
        // Depth 0 is the supplied file. A component or nested ZIP at depth 3 stops the whole
        // package.
        if(depth>2)throw new InvalidDataException("Nested package limit.");
        // Only calls with an empty prefix count entries. Component calls reuse an archive whose
        // entries were already counted.
        if(prefix==""&&_entries+archive.Entries.Count>MaxEntries)throw new InvalidDataException("Entry limit.");
        // Case-insensitive, so "Logs/a.jsonl" and "logs/A.jsonl" count as duplicates even though
        // later lookups are ordinal.
        var actual=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The entry checks run only for prefix-less calls, for the same reason as the entry limit.
        foreach(var e in prefix==""?archive.Entries:Enumerable.Empty<ZipArchiveEntry>())
        {
            // Bits 0xF000 of the Unix mode in the high 16 external-attribute bits equal 0xA000 for
            // a symbolic link. The size total uses the declared Length, which CheckedEntryStream
            // enforces later when the entry is read, and checked arithmetic turns overflow into
            // OverflowException.
            _entries++; if(!SafePath(e.FullName)||!actual.Add(e.FullName)||((e.ExternalAttributes>>16)&0xF000)==0xA000)throw new InvalidDataException("Unsafe/duplicate ZIP entry.");_bytes=checked(_bytes+e.Length);if(_bytes>MaxExpandedBytes)throw new InvalidDataException("Expanded-size limit.");
        }
        // The manifest is looked up inside the prefix, so each component carries its own
        // manifest.json.
        var manifestEntry=archive.GetEntry(prefix+"manifest.json");var declared=new HashSet<string>(StringComparer.Ordinal);string? evidenceRunId=null;
        // Unrelated ZIP fields cannot prove ownership. A component is owned
        // only when its exact prefix is enumerated. Without that group the
        // aggregate is not diagnostically complete, even if the aggregate
        // file's own hash is correct.
        var owned=new HashSet<string>(StringComparer.Ordinal);
        // Without a manifest, a component call owns nothing and reads no entries. A top-level call
        // still reads every entry, with no run id for health scoping.
        if(manifestEntry is null){_unverified=true;Issue("manifest.missing",source,"Cannot verify undeclared files.");}
        else using(var root=JsonDocument.Parse(ReadText(manifestEntry,2<<20)))
        {
            // The first alias present wins, and non-string values are ignored. The result scopes
            // logger-health snapshots in ReadHealth.
            var m=root.RootElement;evidenceRunId=Text(m,"AppRunId")??Text(m,"appRunId")??Text(m,"runId");
            // A wrongly typed field is only reported. The code below checks for an array before
            // using each field, so the field is then skipped.
            foreach(var field in new[]{"expectedSources","sources","files","problems","components"})if(m.TryGetProperty(field,out var value)&&value.ValueKind is not (JsonValueKind.Array or JsonValueKind.Null)){_unverified=true;Issue("manifest.field_invalid",source,field);}
            // A dam aggregate may identify self-contained component packages.
            // They are read inside their exact prefix; merely sharing tags or
            // file names is not a basis for completeness or ownership.
            if(prefix==""&&m.TryGetProperty("components",out var components)&&components.ValueKind==JsonValueKind.Array)
            {
                // Tracks accepted prefixes so a duplicate is rejected and nested ZIPs under an
                // accepted prefix are not reported as ignored.
                var prefixes=new HashSet<string>(StringComparer.Ordinal);
                foreach(var c in components.EnumerateArray())
                {
                    var componentPrefix=Text(c,"archivePrefix");
                    // Empty, unsafe or repeated prefixes are skipped with an issue rather than
                    // failing the aggregate.
                    if(string.IsNullOrWhiteSpace(componentPrefix)||!SafePath(componentPrefix)||!prefixes.Add(componentPrefix!)) { _unverified=true;Issue("aggregate.prefix_unknown",source,"Supply original component ZIP.");continue; }
                    // A trailing slash is forced, so "comp/a" and "comp/a/" both read as
                    // "comp/a/".
                    ReadArchive(archive,source,depth+1,componentPrefix.TrimEnd('/')+"/");
                }
                // The server streams live at the aggregate root, outside any component prefix.
                // Each one found makes the package unverified because nothing can check its hash.
                foreach(var serverEntry in new[]{"server/events.jsonl","server/session-events.jsonl"})
                {
                    var entry=archive.GetEntry(serverEntry);
                    if(entry is null){Issue("aggregate.server_source_missing",source,serverEntry);continue;}
                    _unverified=true;Issue("aggregate.server_integrity",source,"Server event stream has no per-entry digest in legacy aggregate index.");
                    using var stream=OpenChecked(entry);using var reader=new StreamReader(stream);string? line;int lineNumber=0;
                    // Lines are numbered from 1 in the order read, and each is attributed to the
                    // aggregate's source plus the stream path.
                    while((line=reader.ReadLine())!=null){ParseLine(line,source+"/"+serverEntry,++lineNumber);}
                    // The server role counts as present only if the stream had at least one line
                    // and the aggregate manifest names a session.
                    if(lineNumber>0)
                    {
                        var mappedSession=Text(m,"sessionId")??Text(m,"SessionId");
                        if(mappedSession is not null)_roles.Add(mappedSession+":server");
                    }
                }
                // The raw JSON of the coverage field is copied into the issue detail.
                if(m.TryGetProperty("sessionEvidenceSource",out var coverage))
                        Issue("aggregate.server_coverage",source,coverage.GetRawText());
                // Any ZIP entry outside every accepted prefix is reported but never opened.
                foreach(var e in archive.Entries.Where(e=>e.FullName.EndsWith(".zip",StringComparison.OrdinalIgnoreCase)&&!prefixes.Any(p=>e.FullName.StartsWith(p.TrimEnd('/')+"/",StringComparison.Ordinal))))
                {
                    _unverified=true;Issue("aggregate.nested_ignored",source+"/"+e.FullName,"Not declared by an archivePrefix; provide as a separate component package.");
                }
                Issue("aggregate.coverage_unknown",source,"Component manifests verified separately; complete flag is not diagnostic completeness.");
                // The aggregate's own manifest skips schema, file-hash and entry processing. Its
                // content was already handled through its components and server streams.
                return;
            }
            // Only schema version 2 counts as verified. A missing or non-integer version is
            // reported as "unknown".
            var schema=Number(m,"schemaVersion");if(schema!=2){_unverified=true;Issue("schema.unknown_or_legacy",source,$"Manifest schema {(schema?.ToString()??"unknown")}.");}
            // The run key falls back through session, attempt and package ids to the file name.
            // For example, role "Master" is stored as "engineer".
            var run=Text(m,"SessionId")??Text(m,"sessionId")??Text(m,"AttemptId")??Text(m,"packageId")??source;var role=Role(Text(m,"Role")??Text(m,"role"));if(role is not null)_roles.Add(run+":"+role);
            // Explicit expectedSources take priority. Without them, a manifest with a session id
            // expects all three default roles, and one without a session id expects none.
            if(m.TryGetProperty("expectedSources",out var expected)&&expected.ValueKind==JsonValueKind.Array){foreach(var expectedSource in expected.EnumerateArray())if(expectedSource.ValueKind==JsonValueKind.String&&Role(expectedSource.GetString())is {} canonical) _expected.Add(run+":"+canonical);}
            else if((Text(m,"SessionId")??Text(m,"sessionId"))is not null){foreach(var defaultRole in new[]{"engineer","gateway","server"})_expected.Add(run+":"+defaultRole);}
            // The hash covers the whole canonicalized manifest, so two packages with the same
            // packageId and identical manifests are only a duplicate. A single differing field
            // makes them an identity conflict.
            var packageId=Text(m,"packageId");var hash=CanonicalHash(m);if(packageId is not null&&_packages.TryGetValue(packageId,out var oldHash)){if(oldHash!=hash){_badIntegrity=true;Issue("package.identity_conflict",source,packageId);}else Issue("package.duplicate",source,packageId);}else if(packageId is not null)_packages[packageId]=hash;
            // Pre-declared so the manifest itself is never listed as undeclared.
            declared.Add("manifest.json");
            if(m.TryGetProperty("files",out var files)&&files.ValueKind==JsonValueKind.Array)
            {
                // Ownership is recorded before the entry is looked up. Hashing streams through
                // CheckedEntryStream, and a missing or non-integer sizeBytes never equals the
                // length, so it is reported as a mismatch.
                foreach(var file in files.EnumerateArray()){var path=Text(file,"path");if(path is null||!SafePath(path)||!declared.Add(path)){_badIntegrity=true;Issue("entry.declaration_invalid",source,path??"missing");continue;}owned.Add(prefix+path);var zipEntry=archive.GetEntry(prefix+path);if(zipEntry is null){_badIntegrity=true;Issue("entry.not_found",source,path);continue;}using var stream=OpenChecked(zipEntry);var actualHash=Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();if(Number(file,"sizeBytes")!=zipEntry.Length||actualHash!=Text(file,"sha256")?.ToLowerInvariant()){_badIntegrity=true;Issue("entry.hash_or_size_mismatch",source,path);}}
                // Only a prefix-less call checks for undeclared entries, because the filter yields
                // nothing when a prefix is set.
                foreach(var extra in archive.Entries.Where(e=>prefix==""&&!declared.Contains(e.FullName))){_unverified=true;Issue("entry.undeclared",source,extra.FullName);}
            }else{_unverified=true;Issue("integrity.unverifiable",source,"No per-file hash manifest.");}
            // Export problems are copied verbatim, one issue each.
            if(m.TryGetProperty("problems",out var problems)&&problems.ValueKind==JsonValueKind.Array)foreach(var p in problems.EnumerateArray())Issue("export.problem",source,p.ToString());
            // Any status other than "received" is reported, and a missing status is not.
            // changedDuringRead counts only when it is literally true.
            if(m.TryGetProperty("sources",out var sources)&&sources.ValueKind==JsonValueKind.Array)foreach(var s in sources.EnumerateArray()){var sourceStatus=Text(s,"status");if(sourceStatus is not null&&sourceStatus!="received")Issue("export.source_status",source,s.GetRawText());if(s.TryGetProperty("changedDuringRead",out var changed)&&changed.ValueKind==JsonValueKind.True)Issue("export.source_changed",source,Text(s,"source")??"unknown");}
        }
        // A component reads only the paths its manifest declared. Ordinal sorting fixes the order
        // in which records reach ParseLine.
        foreach(var entry in archive.Entries.Where(e=>prefix==""||owned.Contains(e.FullName)).OrderBy(e=>e.FullName,StringComparer.Ordinal))
        {
            // The logical path drops the component prefix so the directory checks below work the
            // same at every level.
            var entrySource=source+"/"+entry.FullName;var logical=entry.FullName[prefix.Length..];
            if(entry.FullName.EndsWith(".zip",StringComparison.OrdinalIgnoreCase))
            {
                // Nested ZIPs above 64 MiB (64 << 20) are skipped, because the code below buffers
                // them whole in memory.
                if(entry.Length>64<<20){_unverified=true;Issue("nested.limit",entrySource,"Provide component packages separately.");continue;}
                // The nested archive gets its own source label and an empty prefix, so it is
                // counted, checked and manifest-verified as a package of its own.
                using var stream=OpenChecked(entry);using var memory=new MemoryStream();stream.CopyTo(memory);memory.Position=0;using var nested=new ZipArchive(memory,ZipArchiveMode.Read);ReadArchive(nested,entrySource,depth+1);continue;
            }
            // Only the logs/ and events/ folders are read as line-delimited records.
            if(logical.StartsWith("logs/",StringComparison.Ordinal)||logical.StartsWith("events/",StringComparison.Ordinal))
            {
                // Oversized lines above 256 KiB (256 << 10) are skipped but still counted, so
                // later line numbers still match the file.
                using var stream=OpenChecked(entry);using var reader=new StreamReader(stream);string? line;int n=0;
                while((line=reader.ReadLine())!=null){n++;if(line.Length>(256<<10)){Issue("record.limit",entrySource+":"+n,"Record omitted.");continue;}ParseLine(line,entrySource,n);}continue;
            }
            // Health and state snapshots are limited to 64 KiB, and delivery text to 1 MiB. A
            // larger entry throws and fails the whole package. Delivery text is stored unparsed as
            // an issue detail.
            if(logical=="logger-health.json" || logical.StartsWith("state/",StringComparison.Ordinal))ReadHealth(ReadText(entry,1<<16),entrySource,evidenceRunId);else if(logical.StartsWith("delivery/",StringComparison.Ordinal))Issue("delivery.evidence",entrySource,ReadText(entry,1<<20));
        }
    }

    /// <summary>
    /// The cap counts all issues of the call. After the 9,999th, exactly one limit issue is added,
    /// making 10,000, and later issues are dropped.
    /// </summary>
    private void Issue(string rule,string source,string detail)
    {
        // Replay-created unknown identifiers are per-record evidence and can
        // be pathological. Keep the first 9,999 distinct conclusions and one
        // explicit limit; do not let diagnostics consume the available heap.
        if(_issues.Count<9_999)_issues.Add(new(rule,source,detail));
        else if(_issues.Count==9_999){_unverified=true;_issues.Add(new("issues.limit",source,"Further issues omitted; consult original package."));}
    }

    /// <summary>
    /// The first alias that holds a string decides the result. "UNAVAILABLE" then maps to null
    /// without trying later aliases.
    /// </summary>
    private static string? OptionalIdentity(JsonElement root,params string[] names)
    {
        foreach(var name in names){var value=Text(root,name);if(value is not null)return string.Equals(value,"UNAVAILABLE",StringComparison.Ordinal)?null:value;}
        return null;
    }

    private static bool IsFailure(SupportEvent e)=>e.Name is "failed" or "session.failed" or "job.failed";
    private static bool IsCommand(SupportEvent e)=>e.Name is "command.intent" or "command.accepted" or "command.rejected" or "command.trigger";
    /// <summary>
    /// Besides the named completion events, a stage.ok whose details report completedStage
    /// "job.completed" also counts as completion.
    /// </summary>
    private static bool IsCompletion(SupportEvent e)=>e.Name is "job.completed" or "operation.completed" || (e.Name=="stage.ok"&&e.Raw.TryGetProperty("details",out var details)&&Text(details,"completedStage")=="job.completed");

    /// <summary>
    /// Looks for the aliases on the record and on its details object. It returns a reference only
    /// if exactly one distinct nonempty string was found and no alias had another type. The same id
    /// in both places still counts as one value.
    /// </summary>
    private string? ReadReference(JsonElement root,string source,string kind,params string[] aliases)
    {
        var values=new HashSet<string>(StringComparer.Ordinal);bool invalid=false;
        void Read(JsonElement value)
        {
            if(value.ValueKind!=JsonValueKind.Object)return;
            foreach(var name in aliases)if(value.TryGetProperty(name,out var raw)&&raw.ValueKind!=JsonValueKind.Null){if(raw.ValueKind==JsonValueKind.String&&!string.IsNullOrWhiteSpace(raw.GetString()))values.Add(raw.GetString()!);else invalid=true;}
        }
        Read(root);if(root.TryGetProperty("details",out var details))Read(details);
        if(invalid)Issue(kind+".field_invalid",source,"Reference must be a nonempty string or null; no reference inferred.");
        // For example, "a" at the root and "b" in details give two values. Both are kept in Raw,
        // and null is returned.
        if(values.Count>1)Issue(kind+".alias_conflict",source,"Conflicting reference fields; original values retained in Raw, no reference selected.");
        return !invalid&&values.Count==1?values.Single():null;
    }
    /// <summary>
    /// Every outcome becomes an issue, so health data never changes attempt states or counters.
    /// </summary>
    private void ReadHealth(string raw,string source,string? targetRunId)
    {
        // Health counters are supporting evidence. The target run correlation
        // belongs to exported logs or session events, not to this snapshot.
        try
        {
            using var root=JsonDocument.Parse(raw);var value=root.RootElement;
            // Health is evidence about one logger run, not necessarily about
            // the diagnostic attempt being explained. It must never become
            // another attempt's logger-health counter.
            var evidenceRunId=Text(value,"runId");
            // state.runId is used only when the top-level runId is absent.
            if(value.ValueKind==JsonValueKind.Object&&value.TryGetProperty("state",out var state)&&evidenceRunId is null)evidenceRunId=Text(state,"runId");
            // With target "r1" and evidence "r2" the scope is logger.health_other_run. If either
            // id is missing or blank, the scope is unknown.
            var scope=string.IsNullOrWhiteSpace(targetRunId)||string.IsNullOrWhiteSpace(evidenceRunId)?"logger.health_scope_unknown":targetRunId==evidenceRunId?"logger.health":"logger.health_other_run";
            // Only an exact run match stores the raw snapshot alone. Every other scope wraps it
            // with both run ids.
            Issue(scope,source,scope==("logger.health")?raw:$"targetRunId={(targetRunId??"unknown")}; evidenceRunId={(evidenceRunId??"unknown")}; Counters apply only to their evidence run, not the target run. Original evidence: "+raw);
        }
        catch(JsonException){Issue("logger.health_invalid",source,"Health evidence is not valid JSON; no counters interpreted. Original evidence: "+raw);}
    }

    /// <summary>
    /// Returns null for a non-object, a missing key or a non-string value, so an empty string is
    /// still returned as text.
    /// </summary>
    private static string? Text(JsonElement e,string key)=>e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():null;
    /// <summary>
    /// Only integers that fit in Int64 are accepted, so 1.5 or a quoted "10" yields null.
    /// </summary>
    private static long? Number(JsonElement e,string key)=>e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetInt64(out var n)?n:null;
    private static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    private static string CanonicalHash(JsonElement element){using var stream=new MemoryStream();using(var w=new Utf8JsonWriter(stream)) WriteCanonicalJson(element,w);return Hash(stream.ToArray());}
    /// <summary>
    /// Object properties are written in ordinal name order and arrays in their original order, so
    /// reordering keys does not change the hash.
    /// </summary>
    internal static void WriteCanonicalJson(JsonElement value,Utf8JsonWriter writer){switch(value.ValueKind){case JsonValueKind.Object:writer.WriteStartObject();foreach(var p in value.EnumerateObject().OrderBy(p=>p.Name,StringComparer.Ordinal)){writer.WritePropertyName(p.Name);WriteCanonicalJson(p.Value,writer);}writer.WriteEndObject();break;case JsonValueKind.Array:writer.WriteStartArray();foreach(var v in value.EnumerateArray())WriteCanonicalJson(v,writer);writer.WriteEndArray();break;default:value.WriteTo(writer);break;}}
    /// <summary>
    /// Known aliases fold to the three canonical roles. Any other value comes back unchanged,
    /// keeping its case, and null stays null.
    /// </summary>
    private static string? Role(string? value)=>value?.ToLowerInvariant() switch{"master" or "engineer"=>"engineer","client" or "gateway"=>"gateway","server"=>"server",_=>value};
    /// <summary>
    /// Rejects backslashes, colons, a leading slash and any "." or ".." segment.
    /// </summary>
    private static bool SafePath(string name)=>!string.IsNullOrWhiteSpace(name)&&!name.Contains('\\')&&!name.Contains(':')&&!name.StartsWith('/')&&name.Split('/').All(p=>p!="."&&p!="..");
    /// <summary>
    /// The declared length is checked first. The checked stream then ensures the actual bytes match
    /// it.
    /// </summary>
    private static string ReadText(ZipArchiveEntry entry,int limit){if(entry.Length>limit)throw new InvalidDataException("Text entry limit.");using var s=OpenChecked(entry);using var r=new StreamReader(s);return r.ReadToEnd();}
    private static Stream OpenChecked(ZipArchiveEntry entry){return new CheckedEntryStream(entry.Open(),entry.Length);}
    /// <summary>The declared uncompressed length is authoritative for this stream.</summary>
    private sealed class CheckedEntryStream:Stream
    {
        /// <summary>
        /// expected is the declared length, and _read counts the bytes delivered so far.
        /// </summary>
        private readonly Stream source;private readonly long expected; private long _read;
        public CheckedEntryStream(Stream source,long expected){this.source=source;this.expected=expected;}
        /// <summary>
        /// Each read asks for at most one byte past the remaining length. With 10 expected and 10
        /// already read, the request is 1 byte: a returned byte makes 11 and throws, and end of
        /// stream returns 0. End of stream before 10 bytes also throws.
        /// </summary>
        public override int Read(byte[] buffer,int offset,int count){var n=source.Read(buffer,offset,(int)Math.Min(count,Math.Max(1,expected-_read+1)));_read+=n;if(_read>expected||(n==0&&_read!=expected))throw new InvalidDataException("ZIP actual length differs from declaration.");return n;}
        /// <summary>
        /// Disposing this wrapper also closes the underlying entry stream.
        /// </summary>
        protected override void Dispose(bool disposing){if(disposing)source.Dispose();base.Dispose(disposing);}
        /// <summary>
        /// Read-only and forward-only. Length reports the declared size, not a measured one.
        /// </summary>
        public override bool CanRead=>true;public override bool CanSeek=>false;public override bool CanWrite=>false;public override long Length=>expected;public override long Position{get=>_read;set=>throw new NotSupportedException();}public override void Flush()=>throw new NotSupportedException();public override long Seek(long offset,SeekOrigin origin)=>throw new NotSupportedException();public override void SetLength(long value)=>throw new NotSupportedException();public override void Write(byte[] buffer,int offset,int count)=>throw new NotSupportedException();
    }
    /// <summary>
    /// Builds the report in sections: integrity, up to 60 actions, the attempts table, up to 30
    /// failures, follow-up questions, missing roles and up to 100 issues.
    /// </summary>
    public static string Summary(SupportAnalysis result)
    {
        var builder=new StringBuilder("# Разбор пакета поддержки\n\n");
        builder.AppendLine($"Целостность: {result.Integrity}. Полнота: {result.Completeness}.");
        builder.AppendLine("\nПорядок установлен только внутри runId по sequence. UTC разных узлов не скорректирован.");
        builder.AppendLine("\n## Действия внутри приложения\n");
        // Adds window and UI observations to the command events, so this list is broader than the
        // one IsCommand builds.
        var commands=result.Events.Where(e=>e.Name is "command.intent" or "command.accepted" or "command.rejected" or "command.trigger" or "window.close-observed" or "ui.state-observed").ToArray();
        foreach(var e in commands.Take(60))
        {
            // The command name is read only from details.command. A record without it prints
            // "unknown".
            var command=e.Raw.TryGetProperty("details",out var details)?Text(details,"command"):null;
            builder.AppendLine($"- {e.RunId} #{e.Sequence}: {e.Name}, {command??"unknown"}, actor={e.Actor??"unknown"}; {e.Source}:{e.Line}, eventId={e.EventId??"unknown"}");
        }
        if(commands.Length==0)builder.AppendLine("Семантические команды в предоставленных частях не найдены; это не доказательство отсутствия действий.");
        if(commands.Length>60)builder.AppendLine("Продолжение действий — в полном analysis.json.");
        builder.AppendLine("\nУчастия в попытках по runId и sessionId (только явный attemptId). Строки разных узлов — не отдельные передачи; unknown на мосту не отменяет наблюдаемый результат задания на другом узле. Операции экрана/UI без attemptId сохранены в событиях и ошибках.");
        builder.AppendLine("\n| Запуск / участие в попытке | Задание | Каналы | Результат | Последняя успешная стадия | Первый отказ |");
        builder.AppendLine("|---|---|---|---|---|---|");
        // One row per attempt in the order Analyze produced. Missing job, stage or failure ids
        // print placeholders.
        foreach(var a in result.Attempts)builder.AppendLine($"| {a.RunId}/{a.AttemptId} | {a.JobId??"unknown"} | {string.Join(", ",a.Channels)} | {a.State} | {a.LastSuccessfulStage??"unknown"} | {a.FirstFailureEventId??"not_observed"} |");
        builder.AppendLine("\n## Первые ошибки и последующая очистка\n");
        // Selects failure events, any record that carries a cause or action reference, failed
        // cleanups and bridge stop events.
        var failures=result.Events.Where(e=>IsFailure(e)||e.CauseEventId is not null||e.CausedByActionId is not null||e.Name=="dxgi.cleanup-failed"||(e.Name=="file.cleanup"&&e.Raw.TryGetProperty("details",out var cleanupDetails)&&Text(cleanupDetails,"outcome")=="failed")||(e.Name.StartsWith("bridge.",StringComparison.Ordinal)&&e.Name.EndsWith(".stopped",StringComparison.Ordinal))).ToArray();
        // The native code and call are taken from the first matching string found anywhere in the
        // raw record.
        foreach(var e in failures.Take(30)) builder.AppendLine($"- {e.RunId}/{e.AttemptId??e.OperationId??"unknown"}: {e.Name}; stage={e.Stage??"unknown"}; "+$"native={FindDetail(e.Raw,"nativeCodeHex")??"unknown"}, call={FindDetail(e.Raw,"nativeCall")??"unknown"}; "+$"causeEvent={e.CauseEventId??e.FirstFailureEventId??"unknown"}, causedByAction={e.CausedByActionId??"unknown"}; {e.Source}:{e.Line}, eventId={e.EventId??"unknown"}");
        if(failures.Length>30)builder.AppendLine("Продолжение — в полном analysis.json.");
        builder.AppendLine("\n## Недостающие данные и следующие проверки\n");
        foreach(var q in NextQuestions(result))builder.AppendLine("- "+q);
        foreach(var role in result.MissingSources)builder.AppendLine($"- Предоставить пакет {role}; отсутствие не доказывает отказ функции.");
        builder.AppendLine("- Для interrupted_or_unknown нужен хвост того же runId или сведения о завершении процесса. Отсутствие ошибки не означает успех.");
        builder.AppendLine("- Внешние действия (например, сворачивание RDP на другом ПК) уточняются, а не угадываются.");
        // Carriage returns and line feeds in details become spaces so each issue stays on one
        // Markdown line.
        foreach(var i in result.Issues.Take(100))builder.AppendLine($"- {i.Rule}: {i.Source} — {i.Detail.Replace('\n',' ').Replace('\r',' ')}");
        builder.AppendLine("\nПолные события и происхождение file/line/eventId — в analysis.json. Первичные ZIP не изменены.");
        return builder.ToString();
    }

    /// <summary>
    /// Returns at most three questions. Failures come first, then cancellations with no known
    /// initiator, then at most one interrupted attempt.
    /// </summary>
    public static IReadOnlyList<string> NextQuestions(SupportAnalysis result)
    {
        var result_questions=new List<string>();
        // GroupBy keeps source order, so each group yields its earliest failure in Analyze's
        // sorted order.
        foreach(var failure in result.Events.Where(IsFailure).GroupBy(e=>(e.RunId,e.SessionId,e.AttemptId,e.OperationId)).Select(g=>g.First()))
        {
            if(result_questions.Count>=3)break;
            var observed=$"run={failure.RunId}, session={failure.SessionId??"unknown"}, attempt={failure.AttemptId??"unknown"}, operation={failure.OperationId??"unknown"}, "+
                $"stage={failure.Stage??"unknown"}, lastSuccess={failure.LastSuccessfulStage??"unknown"}, "+
                $"native={FindDetail(failure.Raw,"nativeCodeHex")??"unknown"}, call={FindDetail(failure.Raw,"nativeCall")??"unknown"}";
            // For example, a Component of "ScreenCapture" or a stage beginning with "dxgi." gets
            // the desktop or RDP question. Anything else gets the question about the peer on the
            // same channel.
            var alternatives=failure.Component.Contains("screen",StringComparison.OrdinalIgnoreCase)||(failure.Stage?.StartsWith("dxgi.",StringComparison.Ordinal)??false)
                ? "Был ли рабочий стол заблокирован/переключён или внешнее RDP-окно свёрнуто в этот момент? Пакет не наблюдает жест на другом компьютере; это вопрос, а не установленная причина."
                : "Есть ли пакет второго участника того же канала "+(failure.ChannelId??"unknown")+" с событиями перед этим отказом? Сопоставьте исходный отказ и последующие отмены; текст ошибки сам по себе не доказывает внешнюю причину.";
            result_questions.Add(observed+": "+alternatives+$" Источник {failure.Source}:{failure.Line}, eventId={failure.EventId??"unknown"}; rule=first-observed-failure.");
        }
        foreach(var cancelled in result.Events.Where(e=>e.Name is "job.cancelled" or "operation.cancelled"))
        {
            if(result_questions.Count>=3)break;
            // The initiator may sit at any depth of the raw record. A missing value and the
            // literal "unknown" are treated the same.
            var initiator=FindDetail(cancelled.Raw,"initiator");
            if(initiator is null||initiator=="unknown")
                result_questions.Add($"run={cancelled.RunId}, attempt={cancelled.AttemptId??"unknown"}, operation={cancelled.OperationId??"unknown"}: кто инициировал отмену — пользователь или приложение? "+
                    $"Из пакета это неизвестно. Источник {cancelled.Source}:{cancelled.Line}, eventId={cancelled.EventId??"unknown"}; rule=unknown-cancellation-initiator.");
        }
        // Only the first interrupted attempt is asked about, and only if fewer than three
        // questions were found.
        if(result_questions.Count<3&&result.Attempts.FirstOrDefault(a=>a.State=="interrupted_or_unknown") is {} interrupted)
            result_questions.Add("run="+interrupted.RunId+", attempt="+interrupted.AttemptId+
                ": доступен ли хвост этого запуска или подтверждение завершения процесса? "+
                $"Последняя успешная стадия={interrupted.LastSuccessfulStage??"unknown"}; terminal-result не наблюдался. rule=missing-terminal; "+
                "source="+(interrupted.Sources.FirstOrDefault()??"unknown")+".");
        return result_questions;
    }

    /// <summary>
    /// Depth-first: a string property on the current object wins, then properties in document
    /// order, then array items. Nothing below depth 12 is searched.
    /// </summary>
    private static string? FindDetail(JsonElement value,string key,int depth=0)
    {
        if(depth>12)return null; var direct=Text(value,key);if(direct is not null)return direct;
        if(value.ValueKind==JsonValueKind.Object)foreach(var p in value.EnumerateObject()){var found=FindDetail(p.Value,key,depth+1);if(found is not null)return found;}
        if(value.ValueKind==JsonValueKind.Array)foreach(var v in value.EnumerateArray()){var found=FindDetail(v,key,depth+1);if(found is not null)return found;}
        return null;
    }
}
