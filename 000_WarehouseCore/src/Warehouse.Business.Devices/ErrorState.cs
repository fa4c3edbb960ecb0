/*
 * Keeps a device's errors, warnings and information by name in ErrorState, and defines the
 * exceptions a driver throws. A driver fills its own ErrorState, as DriverBase.GetStatus does with
 * "BadCommunicationParameters" just before throwing. HardwareErrorException stores a clone of that
 * state, so the driver can clear or reuse its own state afterwards without changing what the
 * exception reports.
 */
namespace Warehouse.Business.Devices
{
    public enum HardwareErrorSeverity
    {
        Error,
        Fatal
    }

    /// <summary>What a device last reported, by name: errors stop a job, warnings and information do not.</summary>
    public class ErrorState
    {
        /// <summary>
        /// These are sets, so a name set twice is stored once and a single Unset removes it.
        /// </summary>
        readonly HashSet<string> errors = new HashSet<string>();
        readonly HashSet<string> warnings = new HashSet<string>();
        readonly HashSet<string> information = new HashSet<string>();

        public ErrorState()
        {
        }

        public ErrorState(string error, HardwareErrorSeverity severity)
        {
            SetError(error);
            Severity = severity;
        }

        public HardwareErrorSeverity Severity { get; private set; }
        public IEnumerable<string> Errors => errors;
        public IEnumerable<string> Warnings => warnings;
        public bool HasErrors => errors.Count > 0;

        /// <summary>
        /// Severity goes back to Error, its zero value, which is also what a new state starts with.
        /// </summary>
        public void Clear()
        {
            errors.Clear();
            warnings.Clear();
            information.Clear();
            Severity = HardwareErrorSeverity.Error;
        }

        public void SetError(string error) => errors.Add(error);
        public void SetWarning(string warning) => warnings.Add(warning);
        public void SetInformation(string info) => information.Add(info);

        /// <summary>
        /// Removes the name from whichever of the three sets holds it.
        /// </summary>
        public void Unset(string name)
        {
            errors.Remove(name);
            warnings.Remove(name);
            information.Remove(name);
        }

        public bool CheckError(string name) => errors.Contains(name);
        public bool CheckWarning(string name) => warnings.Contains(name);
        public bool CheckInformation(string name) => information.Contains(name);

        public ErrorState Clone()
        {
            var copy = new ErrorState { Severity = Severity };
            copy.errors.UnionWith(errors);
            copy.warnings.UnionWith(warnings);
            copy.information.UnionWith(information);
            return copy;
        }

        /// <summary>
        /// Only errors appear, each one translated and joined with ", "; with no errors the text is
        /// empty.
        /// </summary>
        public override string ToString() => string.Join(", ", errors.Select(e => Translator.GetString(e)));
    }

    /// <summary>A device reported an error or did not answer; <see cref="Error"/> says what it reported.</summary>
    public class HardwareErrorException : Exception
    {
        public HardwareErrorException(Exception inner) : this(new ErrorState(), inner)
        {
        }

        public HardwareErrorException(ErrorState state) : this(state, null)
        {
        }

        /// <summary>
        /// The message is the translated errors when the state has any, else the inner exception's
        /// message, else a fixed translated text; a null state gives an empty Error.
        /// </summary>
        public HardwareErrorException(ErrorState state, Exception inner)
            : base(state?.HasErrors == true ? state.ToString() : inner?.Message ?? Translator.GetString("The device reported an error."), inner)
        {
            Error = state?.Clone() ?? new ErrorState();
        }

        public ErrorState Error { get; }
    }

    /// <summary>The line to a device could not be opened.</summary>
    public class ConnectFailedException : Exception
    {
        public ConnectFailedException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}
