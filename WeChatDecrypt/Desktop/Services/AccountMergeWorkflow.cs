/*
 * Rebuilds the logical-account registry from a set of backup sources, and records user merge
 * decisions in it. Each public entry point validates its sources on the calling thread.
 * ProcessAsync then runs on a worker thread under a named lock on the accounts directory. It reads
 * the registry, computes fresh evidence, and applies vetoes and any user choice to a working
 * snapshot. It then asks the arbitrator for groups and writes all resulting operations only if the
 * registry is still the one it read.
 */
using System.Globalization;
using System.IO;
using AdbBackup;
using Records;

namespace WeChatDecrypt.Desktop.Services;

public sealed partial class AccountMergeWorkflow
{
 /// <summary>
 /// Lets a pair be judged on live evidence alone, with no stored decisions or pending pairs, so a
 /// veto reflects current content only.
 /// </summary>
 private static readonly RegistrySnapshot EmptySnapshot = new(
 Array.Empty<LogicalAccountEntry>(),
 Array.Empty<MergeDecision>(),
 Array.Empty<PendingPairEntry>(),
 null);
 private readonly string registryPath;
 private readonly string accountsDirectory;
 private readonly MergeArbitrationOptions options;
 public AccountMergeWorkflow(string registryPath, string accountsDirectory, MergeArbitrationOptions? options = null)
 {
 // Paths are made absolute here, so relative inputs resolve against the working directory at
 // construction time.
 this.registryPath = Path.GetFullPath(registryPath);
 this.accountsDirectory = Path.GetFullPath(accountsDirectory);
 this.options = options ?? new MergeArbitrationOptions();
 // Validate runs on supplied and default options alike, so bad options fail in the constructor
 // rather than mid-workflow.
 this.options.Validate();
 }
 public Task<MergeWorkflowResult> DetectAsync(IEnumerable<MergeWorkflowSource> sources, CancellationToken token = default)
 => ProcessAsync(sources, null, null, null, token);
 public Task<MergeWorkflowResult> ResolvePendingAsync(IEnumerable<MergeWorkflowSource> sources, PendingPairEntry reviewed, MergeUserChoice choice, CancellationToken token = default)
 {
 ArgumentNullException.ThrowIfNull(reviewed);
 // Both identity digests are required because ProcessAsync compares them with freshly computed
 // evidence to reject a review that has gone stale.
 if(!Enum.IsDefined(choice) || string.IsNullOrWhiteSpace(reviewed.PairIdentityA) || string.IsNullOrWhiteSpace(reviewed.PairIdentityB))
 throw new ArgumentException("审核项不完整");
 return ProcessAsync(sources, reviewed.PairA, reviewed.PairB, choice, token, reviewed);
 }
 public Task<MergeWorkflowResult> ResolveAsync(IEnumerable<MergeWorkflowSource> sources, string sourceA,
 string sourceB, MergeUserChoice choice, CancellationToken token = default)
 {
 if(!Enum.IsDefined(choice)) throw new ArgumentOutOfRangeException(nameof(choice));
 ArgumentException.ThrowIfNullOrWhiteSpace(sourceA);
 ArgumentException.ThrowIfNullOrWhiteSpace(sourceB);
 // The comparison is ordinal, so ids differing only in case count as different sources.
 if(string.Equals(sourceA,sourceB,StringComparison.Ordinal))
 throw new ArgumentException("同一来源不能显式合并");
 return ProcessAsync(sources,sourceA,sourceB,choice,token);
 }
 private Task<MergeWorkflowResult> ProcessAsync(
 IEnumerable<MergeWorkflowSource> sources, string? reviewedSourceA, string? reviewedSourceB, MergeUserChoice? choice,
 CancellationToken token, PendingPairEntry? reviewed=null)
 {
 // Validation happens before Task.Run so that argument errors throw from the call itself, not from
 // the returned task.
 var inputSources = ValidateSources(sources);
 return Task.Run(() =>
 {
 token.ThrowIfCancellationRequested();
 // Serializes workflows that share one accounts directory; the lock is released when the task body
 // exits.
 using var guard = NamedLock.Acquire(accountsDirectory, 30000);
 var before = ReadRegistry();
 // After corruption recovery nothing is written; the caller gets the snapshot plus an
 // evidence-free proposal, and the result's flag is set.
 if(before.CorruptionRecoveredFrom!=null)
 {
 var fallback=AccountMergeArbitrator.ProposeGroups(Array.Empty<MergeSourceEvidence>(),
  before,options);
 return FromState(before,fallback);
 }
 var evidence=EvidenceFrom(inputSources, before, token);
 var identities = evidence.ToDictionary(e => e.SourceId,
  e => e.IdentityDigest, StringComparer.Ordinal);
 // Digests match case-insensitively against live evidence, but the pending entry must match all
 // four fields exactly; any mismatch means the review is stale.
 if(reviewed!=null)
 {
  if(!identities.TryGetValue(reviewed.PairA,out var eva)
   || !identities.TryGetValue(reviewed.PairB,out var evb)
   || !string.Equals(eva,reviewed.PairIdentityA,StringComparison.OrdinalIgnoreCase)
   || !string.Equals(evb,reviewed.PairIdentityB,StringComparison.OrdinalIgnoreCase)
   || !before.PendingPairs.Any(p=>p.PairA==reviewed.PairA
    && p.PairB==reviewed.PairB
    && p.PairIdentityA==reviewed.PairIdentityA
    && p.PairIdentityB==reviewed.PairIdentityB))
   throw new InvalidOperationException("审核项已变化，请刷新后重试");
 }
 // Every existing account is removed first and rebuilt later from the proposal, while decisions
 // and pending pairs carry over in working.
 var operations = before.LogicalAccounts
  .Select(a=>new RemoveLogicalAccountOperation(a.LogicalId)).Cast<RegistryOperation>().ToList();
 var working = before with { LogicalAccounts= [] };
 // Each operation is applied to working at once so later steps see its effect, and it is also
 // queued so the same change is replayed on disk.
 void Apply(RegistryOperation operation)
 {
  var index=RegistryOperationIndex.Create(new[]{operation});
  working=LogicalAccountRegistry.CloneSnapshot
   (index.GetOperations()[0].Apply(working,index));
  operations.Add(operation);
 }
 var now = DateTimeOffset.UtcNow;
 var vetoed = before.Decisions.Select(d=>(d.PairA,d.PairB)).ToHashSet();
 for(var left=0;left<evidence.Length;left++)
  for(var right=left+1;right<evidence.Length;right++)
  {
  // Orders the two ids ordinally, so a pair seen as (b, a) is looked up as (a, b).
  var currentPair = string.CompareOrdinal(evidence[left].SourceId, evidence[right].SourceId) < 0 ? (evidence[left].SourceId, evidence[right].SourceId) : (evidence[right].SourceId, evidence[left].SourceId);
   if(vetoed.Contains(currentPair))
     Apply(new RefreshDecisionIdentityOperation(evidence[left],evidence[right],identities));
  // Judged against EmptySnapshot, so a stored user link cannot mask a separation shown by current
  // evidence.
  if(AccountMergeArbitrator.Evaluate(evidence[left],evidence[right],EmptySnapshot,options).Kind==MergePairKind.Separated)
     Apply(new RecordLiveHardVetoOperation(evidence[left],evidence[right],
      now.ToString("O", CultureInfo.InvariantCulture),
      identities));
  }
 if(choice!=null)
 {
 var a=evidence.Single(e=>e.SourceId==reviewedSourceA);
 var b=evidence.Single(e=>e.SourceId==reviewedSourceB);
 var assessment=AccountMergeArbitrator.Evaluate(a,b,working,options);
 // A link is refused when live evidence alone separates the pair, even if the working snapshot
 // would allow it.
 if(choice==MergeUserChoice.Link&&
  AccountMergeArbitrator.Evaluate(a,b,EmptySnapshot,options).Kind==MergePairKind.Separated)
  throw new InvalidOperationException("Current live evidence vetoes this link");
 if(choice==MergeUserChoice.Later)
 {
  var existing=PendingEntry(working,assessment)
   ?? throw new InvalidOperationException("没有可稍后处理的待确认项");
  // Allows two snoozes: count 0 goes to 1 and 1 goes to 2, each pushing the pair 30 days out; a
  // third Later becomes a Separate decision.
  if(existing.SnoozeCount<2)
  {
  var snoozed=existing with
  {
   SnoozeCount=existing.SnoozeCount+1,
   SnoozedUntil=now.AddDays(30).ToString("O",CultureInfo.InvariantCulture)
  };
  // Applied through ApplyPendingPair rather than Apply, but still queued so the disk write matches
  // working.
  operations.Add(new RecordPendingPairOperation(snoozed));
  working=LogicalAccountRegistry.ApplyPendingPair(working,snoozed);
  }
  else
   choice=MergeUserChoice.Separate;
 }
 if(choice is MergeUserChoice.Link or MergeUserChoice.Separate)
 {
 // The decision uses the assessment's id and digest order, so it lines up with how the arbitrator
 // reports the pair.
 var decision=new MergeDecision
  (assessment.SourceIdA,assessment.SourceIdB,assessment.IdentityDigestA,
  assessment.IdentityDigestB,choice==MergeUserChoice.Link?MergeVerdict.Linked:MergeVerdict.Separated,
  MergeDecidedBy.User,
  now.ToString("O",CultureInfo.InvariantCulture),
  choice==MergeUserChoice.Link?"用户确认这两个条目是同一微信账号":"用户确认这两个条目是两个账号");
  working=LogicalAccountRegistry.ApplyMergeDecision(working,decision,identities);
  operations.Add(new RecordDecisionOperation(decision,identities));
 }
 }
 // Grouping sees working, which now holds the refreshed vetoes and any user decision from this
 // call.
 var proposal=AccountMergeArbitrator.ProposeGroups(evidence,working,options);
 foreach(var assessment in proposal.Pairs)
 {
  var existing=PendingEntry(working,assessment);
  if(assessment.Kind==MergePairKind.Pending)
  {
  // Existing pending pairs keep their snooze state. New ones start at count 0 and are due at once,
  // so FromState reports them right away.
  var pending=new PendingPairEntry
  (assessment.SourceIdA,assessment.SourceIdB,assessment.IdentityDigestA,assessment.IdentityDigestB,
   assessment.Score.GetValueOrDefault(),assessment.Magnitude,assessment.PeerCountA,assessment.PeerCountB,assessment.BlockedBy,
   existing?.SnoozedUntil??now.ToString("O",CultureInfo.InvariantCulture),
   existing?.SnoozeCount??0);
  operations.Add(new RecordPendingPairOperation(pending));
  }
  else if(existing!=null)
   operations.Add(new RemovePendingPairOperation(assessment.SourceIdA,
    assessment.SourceIdB,assessment.IdentityDigestA,assessment.IdentityDigestB));
 }
 var ordered=OrderGroups(proposal,before,inputSources);
 operations.AddRange(ordered.Select(g=>new PutLogicalAccountOperation(g,identities)));
 // This is the last cancellation point; once the write starts it runs to completion.
 token.ThrowIfCancellationRequested();
 // Writes only if the file still matches before; the returned state is what is reported.
 var after=LogicalAccountRegistry.ApplyIfUnchanged(registryPath,before,[..operations]);
 return FromState(after,proposal);
 },token);
 }
 private RegistrySnapshot ReadRegistry()
 {
 var snapshot=LogicalAccountRegistry.Read(registryPath);
 // If the read did not flag recovery, a corrupt backup found beside the registry still marks the
 // snapshot as recovered.
 return snapshot with
 {
  CorruptionRecoveredFrom = snapshot.CorruptionRecoveredFrom ??
   LogicalAccountRegistry.FindCorruptBackup(registryPath)
 };
 }
 private static MergeWorkflowSource[] ValidateSources(IEnumerable<MergeWorkflowSource> sources)
 {
 ArgumentNullException.ThrowIfNull(sources);
 var input=sources.ToArray();
 // Rejects null entries, blank ids, null owners, undefined channels and ids repeated under ordinal
 // comparison.
 if(input.Any(s=>s is null||string.IsNullOrWhiteSpace(s.SourceId)||s.Owner is null||!Enum.IsDefined(s.Channel))
  || input.Select(s=>s.SourceId).Distinct(StringComparer.Ordinal).Count()!=input.Length)
  throw new ArgumentException("来源列表无效或包含重复来源");
 // Path.GetFullPath throws on a null CachePath, so this also enforces a present cache path.
 return input.Select(s=>s with { CachePath=Path.GetFullPath(s.CachePath) }).ToArray();
 }
 private static MergeSourceEvidence[] EvidenceFrom
  (MergeWorkflowSource[] sources,RegistrySnapshot registry,CancellationToken token)
 {
 var allowed=sources.Select(s=>s.SourceId).ToHashSet(StringComparer.Ordinal);
 // Every registry member must be among the supplied sources, or grouping could silently drop an
 // account.
 if(registry.LogicalAccounts.SelectMany(a=>a.Members).Any(m=>!allowed.Contains(m.SourceId)))
  throw new InvalidOperationException("登记表中存在未提供的来源");
 var summaries=new SourceContentSummaryProvider();
 return sources.Select(source=>
 {
 token.ThrowIfCancellationRequested();
 return new MergeSourceEvidence(source.SourceId, source.Channel,source.Owner,
  summaries.Compute(source.CachePath),true);
 }).ToArray();
 }
 /// <summary>
 /// Matches on the ordered id pair only, so an entry whose digests changed is still found and its
 /// snooze state kept.
 /// </summary>
 private static PendingPairEntry? PendingEntry(RegistrySnapshot snapshot,MergePairAssessment pair)
 => snapshot.PendingPairs.FirstOrDefault(p=>p.PairA==pair.SourceIdA
  && p.PairB==pair.SourceIdB);
 /// <summary>
 /// Keeps logical ids stable. For each proposed group it reuses at most one unused existing account
 /// whose first member is in the group. An account whose members match the group exactly comes
 /// first; ties are broken by channel, then by first member id, then by logical id. Without a match
 /// a new 32-hex-digit id is minted.
 /// </summary>
 private static IReadOnlyList<LogicalAccountEntry> OrderGroups(MergeGroupingProposal proposal,RegistrySnapshot snapshot,MergeWorkflowSource[] sources)
 {
 var sourceById=sources.ToDictionary(s=>s.SourceId,StringComparer.Ordinal);
 var used=new HashSet<string>(StringComparer.Ordinal);
 var ordered=new List<LogicalAccountEntry>();
 foreach(var group in proposal.Groups)
 {
 var planned=group.ToHashSet(StringComparer.Ordinal);
 var current=snapshot.LogicalAccounts
  .Where(a=>!used.Contains(a.LogicalId)&&planned.Contains(a.Members[0].SourceId))
  .OrderByDescending(a=>a.Members.Count==group.Count
   && a.Members.All(m=>planned.Contains(m.SourceId)))
  .ThenBy(a=>sourceById[a.Members[0].SourceId].Channel)
  .ThenBy(a=>a.Members[0].SourceId,StringComparer.Ordinal)
  .ThenBy(a=>a.LogicalId,StringComparer.Ordinal)
  .FirstOrDefault();
 var id=current?.LogicalId??Guid.NewGuid().ToString("N");
 used.Add(id);
 // Surviving members keep their old order and new ones follow by channel, then id. For example,
 // existing [s2, s1] and group {s1, s2, s3} give s2, s1, s3.
 var members=(current?.Members.Where(m=>planned.Contains(m.SourceId)).Select(m=>m.SourceId)??Enumerable.Empty<string>())
  .Concat(group.OrderBy(s=>sourceById[s].Channel).ThenBy(s=>s,StringComparer.Ordinal))
  .Distinct(StringComparer.Ordinal)
  .Select(s=>new LogicalMember(s,sourceById[s].Channel)).ToArray();
 // UserConfirmed is set when any pair inside the group carries the UserApprovedLowF1 reason;
 // otherwise the reused origin, or Auto, is kept.
 var userConfirmed=proposal.Pairs.Any(p=>p.ReasonCode==MergeReasonCodes.
  UserApprovedLowF1&&group.Contains(p.SourceIdA)
  &&group.Contains(p.SourceIdB));
 ordered.Add(new LogicalAccountEntry(id,Array.AsReadOnly(members),userConfirmed?
  LogicalAccountOrigin.UserConfirmed:current?.Origin??LogicalAccountOrigin.Auto));
 }
 return ordered;
 }
 /// <summary>
 /// A pending pair is reported when its SnoozedUntil is unparseable or not in the future; newly
 /// recorded pairs use the current time and so show up at once.
 /// </summary>
 private static MergeWorkflowResult FromState(RegistrySnapshot snapshot,MergeGroupingProposal proposal)
 => new(snapshot,proposal,Array.AsReadOnly(
  snapshot.PendingPairs.Where(p=>!DateTimeOffset.TryParse(p.SnoozedUntil,CultureInfo.InvariantCulture,
   DateTimeStyles.RoundtripKind,out var until)||until<=DateTimeOffset.UtcNow).ToArray()),
  snapshot.CorruptionRecoveredFrom!=null);

 /// <summary>
 /// The projector's task is waited on synchronously inside the delegate passed to ReadAsync.
 /// </summary>
 public Task<LogicalMessageProjection> ReadSessionAsync(IEnumerable<MergeWorkflowSource> sources, string logicalId, string username, int maximumRows=150000, CancellationToken token=default) => ReadAsync(sources, logicalId,(account,caches) => LogicalMessageProjector.ReadSessionAsync(account,caches,username,maximumRows,token).GetAwaiter().GetResult(), token);

 public Task<LogicalMessagePage> ReadPageAsync(IEnumerable<MergeWorkflowSource> sources, string logicalId, string username, int offset=0, int pageSize=50, string? expectedRevision=null, CancellationToken token=default) => ReadAsync(sources, logicalId,(account,caches)=>LogicalMessageProjector.ReadPage(account,caches,username,offset,pageSize,expectedRevision,600000,16777216,token,null),token);
}
