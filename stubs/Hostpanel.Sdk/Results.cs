// Stand-in for the host panel's SDK (Hostpanel.Sdk.Plugins.Results and .Provisioning): only what the plug-in uses.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Results
{
    /// <summary>The answer of an operation that yields a value.</summary>
    public sealed class ValueResult<T, TReason>
        where T : class
        where TReason : struct, Enum
    {
        private ValueResult(PanelOperationOutcome outcome, T? value, TReason? reason)
        {
            Outcome = outcome;
            Value = value;
            Reason = reason;
        }

        public PanelOperationOutcome Outcome { get; }

        public T? Value { get; }

        public TReason? Reason { get; }

        public static ValueResult<T, TReason> Done(T value) => new(PanelOperationOutcome.Done, value, null);

        public static ValueResult<T, TReason> AlreadyDone(T value) => new(PanelOperationOutcome.AlreadyDone, value, null);

        public static ValueResult<T, TReason> NotFound() => new(PanelOperationOutcome.NotFound, null, null);

        public static ValueResult<T, TReason> Refused(TReason reason) => new(PanelOperationOutcome.Refused, null, reason);
    }

    /// <summary>The answer of an operation that yields no value.</summary>
    public sealed class OperationResult<TReason>
        where TReason : struct, Enum
    {
        private OperationResult(PanelOperationOutcome outcome, TReason? reason)
        {
            Outcome = outcome;
            Reason = reason;
        }

        public PanelOperationOutcome Outcome { get; }

        public TReason? Reason { get; }

        public static OperationResult<TReason> Done() => new(PanelOperationOutcome.Done, null);

        public static OperationResult<TReason> AlreadyDone() => new(PanelOperationOutcome.AlreadyDone, null);

        public static OperationResult<TReason> NotFound() => new(PanelOperationOutcome.NotFound, null);

        public static OperationResult<TReason> Refused(TReason reason) => new(PanelOperationOutcome.Refused, reason);
    }
}

namespace Hostpanel.Sdk.Plugins.Provisioning
{
    /// <summary>The answer of a connection test.</summary>
    public sealed class PanelConnectionTestResult
    {
        private PanelConnectionTestResult(PanelConnectionOutcome outcome, string? detail, int? count)
        {
            Outcome = outcome;
            Detail = detail;
            Count = count;
        }

        public PanelConnectionOutcome Outcome { get; }

        public string? Detail { get; }

        /// <summary>How many items the account holds, where the plug-in counted them.</summary>
        public int? Count { get; }

        public static PanelConnectionTestResult Connected(string? detail, int? count) => new(PanelConnectionOutcome.Connected, detail, count);

        public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(outcome, null, null);
    }
}
