/*
 * A single lock-guarded state machine holds the current guidance phase, reason code, prompt,
 * masked hint and counters, and GetSnapshot copies them all at once into an
 * AcquisitionGuidanceSnapshot. Every mutator takes the lock, has the move checked by
 * AssertTransition and applies it through Move, which clears prompt, hint and progress and
 * advances the tracker's sequence. Once Done, Failed or Cancelled has been entered, every further
 * transition is refused. Callers echo a snapshot's Sequence to report progress or acknowledge the
 * terminal result.
 */
namespace WeChatDecrypt.Recovery.Core.Stability;

/// <summary>
/// UI-facing guidance controller. It intentionally stores only user-safe text and
/// coarse counters.
/// </summary>
public sealed class AcquisitionGuidanceStateMachine
{
    /// <summary>
    /// Guards every field and the tracker, so a snapshot never mixes values from two transitions.
    /// </summary>
    private readonly object gate = new();
    private readonly AcknowledgementTracker terminalPulse = new();
    private AcquisitionGuidanceState state = AcquisitionGuidanceState.Idle;
    private string reasonCode = "guidance.idle";
    private string? prompt;
    private string? maskedUinHint;
    private int passwordAttempts;
    private int maxPasswordAttempts;
    private int? progressPercent;

    /// <summary>
    /// IsTerminal comes from the pulse count rather than the current state, and stays true for good
    /// once any terminal state was entered.
    /// </summary>
    public AcquisitionGuidanceSnapshot GetSnapshot()
    {
        lock (gate)
        {
            return new AcquisitionGuidanceSnapshot(
                state,
                reasonCode,
                prompt,
                maskedUinHint,
                passwordAttempts,
                maxPasswordAttempts,
                progressPercent,
                terminalPulse.CurrentSequence,
                terminalPulse.HasTerminalPulses,
                terminalPulse.TerminalPulseCount,
                terminalPulse.IsAwaitingAcknowledgement);
        }
    }

    /// <summary>
    /// Takes only states that carry no prompt, because the three prompting states must go through
    /// their Request methods. The reason code is the lowercased state name, e.g. Transferring gives
    /// guidance.transferring.
    /// </summary>
    public void TransitionTo(AcquisitionGuidanceState target)
    {
        lock (gate)
        {
            if (target is AcquisitionGuidanceState.NeedDeviceAuthorization
                or AcquisitionGuidanceState.NeedPassword
                or AcquisitionGuidanceState.NeedImei)
            {
                throw Invalid(target);
            }
            Move(target, $"guidance.{target.ToString().ToLowerInvariant()}");
        }
    }

    public void RequestDeviceAuthorization(string prompt)
    {
        // Accepted only from Probing, since no other branch of AssertTransition allows this
        // target; Move throws otherwise.
        lock (gate) Move(AcquisitionGuidanceState.NeedDeviceAuthorization, "guidance.device.required", prompt);
    }

    public void RequestPassword(string prompt, int maxAttempts)
    {
        lock (gate)
        {
            // Checked before the argument, so a wrong-state call reports the state error, and a
            // bad maxAttempts throws before anything changes.
            AssertTransition(AcquisitionGuidanceState.NeedPassword);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxAttempts);
            Move(AcquisitionGuidanceState.NeedPassword, "guidance.password.required", prompt);
            // Set after Move, so each new request restarts the count at zero.
            passwordAttempts = 0;
            maxPasswordAttempts = maxAttempts;
        }
    }

    /// <summary>
    /// A rejection bumps the count and keeps NeedPassword with only the reason code changed, so the
    /// sequence does not advance. The rejection that reaches the limit, e.g. the third of 3, moves
    /// to Failed; acceptance returns to Probing.
    /// </summary>
    public void SubmitPasswordAttempt(bool accepted, string? failureReason = null)
    {
        lock (gate)
        {
            if (state != AcquisitionGuidanceState.NeedPassword)
                throw Invalid(AcquisitionGuidanceState.NeedPassword);
            if (accepted)
                Move(AcquisitionGuidanceState.Probing, "guidance.probing");
            else
            {
                passwordAttempts++;
                if (passwordAttempts == maxPasswordAttempts)
                    Move(AcquisitionGuidanceState.Failed, "guidance.password.exhausted");
                else
                    reasonCode = "guidance.password.rejected";
            }
        }
    }

    public void RequestImei(string prompt, string? uinHint = null)
    {
        lock (gate)
        {
            // Move clears the hint, so the mask has to be set after this call.
            Move(AcquisitionGuidanceState.NeedImei, "guidance.imei.required", prompt);
            // Only a fixed mask is kept; the hint itself is never stored.
            maskedUinHint = string.IsNullOrWhiteSpace(uinHint) ? null : "****";
        }
    }

    /// <summary>
    /// There is no attempt limit here: a rejection changes only the reason code and keeps the
    /// sequence, so the same prompt can be retried.
    /// </summary>
    public void SubmitImeiValidation(bool accepted, string? failureReason = null)
    {
        lock (gate)
        {
            if (state != AcquisitionGuidanceState.NeedImei)
                throw Invalid(AcquisitionGuidanceState.NeedImei);
            if (accepted)
                Move(AcquisitionGuidanceState.Probing, "guidance.probing");
            else
                reasonCode = "guidance.imei.rejected";
        }
    }

    /// <summary>
    /// Returns false instead of throwing when the machine is terminal, the sequence is stale or the
    /// phase is not Transferring or Verifying. For example, a report with sequence 4 is dropped
    /// after the move to Verifying raised it to 5. The range is checked only after these, so an
    /// out-of-range percent with a stale sequence is silently ignored.
    /// </summary>
    public bool ReportProgress(long sequence, int percent)
    {
        lock (gate)
        {
            if (terminalPulse.HasTerminalPulses || sequence != terminalPulse.CurrentSequence || state is not (AcquisitionGuidanceState.Transferring or AcquisitionGuidanceState.Verifying))
                return false;
            ArgumentOutOfRangeException.ThrowIfNegative(percent);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(percent, 100);
            // The next Move clears it, so each phase starts with no percentage.
            progressPercent = percent;
            return true;
        }
    }

    public bool AcknowledgeTerminal(long sequence)
    {
        // Succeeds once, and only with the sequence of the terminal move itself.
        lock (gate) return terminalPulse.TryAcknowledge(sequence);
    }

    /// <summary>
    /// Clears per-phase fields first; callers that set counters or a hint do so after this returns.
    /// </summary>
    private void Move(AcquisitionGuidanceState target, string code, string? prompt = null)
    {
        AssertTransition(target);
        state = target;
        reasonCode = code;
        this.prompt = prompt;
        maskedUinHint = null;
        progressPercent = null;
        terminalPulse.Advance(target is AcquisitionGuidanceState.Done or AcquisitionGuidanceState.Failed or AcquisitionGuidanceState.Cancelled);
    }

    private void AssertTransition(AcquisitionGuidanceState target)
    {
        // Moves are whitelisted, and all of them are refused once a terminal pulse exists. Failed
        // is allowed from any state but Idle and Cancelled from any state including Idle.
        // NeedDeviceAuthorization may return to Probing or go on to another prompt or to
        // Transferring.
        if (!terminalPulse.HasTerminalPulses && ((state == AcquisitionGuidanceState.Idle && target == AcquisitionGuidanceState.Probing)
            || (state == AcquisitionGuidanceState.Probing && target is AcquisitionGuidanceState.NeedDeviceAuthorization or AcquisitionGuidanceState.NeedPassword or AcquisitionGuidanceState.NeedImei or AcquisitionGuidanceState.Transferring)
            || (state == AcquisitionGuidanceState.NeedDeviceAuthorization && target is AcquisitionGuidanceState.Probing or AcquisitionGuidanceState.NeedPassword or AcquisitionGuidanceState.NeedImei or AcquisitionGuidanceState.Transferring)
            || (state is AcquisitionGuidanceState.NeedPassword or AcquisitionGuidanceState.NeedImei && target == AcquisitionGuidanceState.Probing)
            || (state == AcquisitionGuidanceState.Transferring && target == AcquisitionGuidanceState.Verifying)
            || (state == AcquisitionGuidanceState.Verifying && target == AcquisitionGuidanceState.Done)
            || target is AcquisitionGuidanceState.Failed && state != AcquisitionGuidanceState.Idle
            || target == AcquisitionGuidanceState.Cancelled))
            return;
        throw Invalid(target);
    }

    /// <summary>
    /// The message names the current state, so a caller sees where the machine actually is.
    /// </summary>
    private InvalidOperationException Invalid(AcquisitionGuidanceState target) => new($"不能从 {state} 切换到 {target}");

    // Every transition advances the sequence; entering a terminal state also counts a
    // pulse and awaits one acknowledgement. Progress does not advance the sequence.
    private sealed class AcknowledgementTracker
    {
        public long CurrentSequence { get; private set; }
        public bool HasTerminalPulses => TerminalPulseCount != 0;
        public int TerminalPulseCount { get; private set; }
        public bool IsAwaitingAcknowledgement { get; private set; }

        public void Advance(bool terminal)
        {
            // Raised on every transition, so a sequence read from a snapshot goes stale at the
            // next move.
            CurrentSequence++;
            if (!terminal)
                return;
            TerminalPulseCount++;
            IsAwaitingAcknowledgement = true;
        }

        public bool TryAcknowledge(long sequence)
        {
            // A repeat acknowledgement, or one carrying an older sequence, returns false.
            if (!IsAwaitingAcknowledgement || sequence != CurrentSequence)
                return false;
            IsAwaitingAcknowledgement = false;
            return true;
        }
    }
}
