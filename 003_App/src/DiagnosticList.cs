/*
 * Wraps a set of errors as a diagnostic source whose kind is None by default and whose text begins
 * with the first error's code.
 */
using System.Collections.Generic;
using System.Linq;

internal class DiagnosticList : DiagnosticCollection, ISourceNode, IAnnotated {
    public DiagnosticList(IEnumerable<EdmError> errors) : base(errors) {
    }

    [System.Runtime.CompilerServices.SpecialName]
    public virtual DiagnosticKind Kind() {
        return DiagnosticKind.None;
    }

    public override string ToString() {
        EdmError error = Enumerable.FirstOrDefault<EdmError>(this.GetItems());
        // With no errors the prefix is empty and only the formatted list remains.
        string prefix = error != null ? error.GetErrorCode().ToString() + ResourceLookup.GetString(-925735355) : string.Empty;
        return prefix + DebugFormatter.Format(this);
    }
}
