/*
 * Backs a dialog that edits one formula link. The constructor picks the formula whose file name,
 * without extension and ignoring case, equals the link's name. Choosing a formula, then or later,
 * rebuilds the editable parameter list: each parameter is classified by its script kind and type
 * and prefilled by position from the link's stored values. Ok writes the formula name and the
 * formatted values back into the same link, and Cancel leaves the link untouched.
 */
using System.Globalization;
using System.Linq;
using Weave.Models;
using Weave.Controls;
using Weave.Scripting;
using Weave.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.ViewModels
{
    public partial class FormulaSelectionViewModel : ViewModelBase, IDialogViewModel
    {
        [ObservableProperty]
        private Formula? _formula;

        [ObservableProperty]
        private EditableScriptParameter[]? _parameters;

        [ObservableProperty]
        private FormulaLink _link;

        [ObservableProperty]
        private string[] _variables;

        public FormulaSelectionViewModel(FormulaLink link, string[] variables)
        {
            Link = link;
            Variables = variables;
            // Setting Formula triggers OnFormulaChanged, which reads Link, so Link must be
            // assigned first; with no match Formula stays null and Parameters ends up empty.
            Formula = Formulae.FirstOrDefault(x => string.Equals(link.Name, Path.GetFileNameWithoutExtension(x.FileName), StringComparison.InvariantCultureIgnoreCase));
        }

        partial void OnFormulaChanged(Formula? value)
        {
            var parameters = new List<EditableScriptParameter>();

            // A null formula gives an empty array.
            var ordered = value?.Parameters.OrderBy(x => x.Sequence).ToArray() ?? [];

            for (var i = 0; i < ordered.Length; i++)
            {
                var parameter = ordered[i];

                var editable = new EditableScriptParameter
                {
                    Name = parameter.Name,
                    Sequence = parameter.Sequence,
                    IsVariable = parameter is ScriptVariable,
                    IsString = parameter is ScriptConstant && parameter.Type == typeof(string),
                    IsNumber = parameter is ScriptConstant && parameter.Type.IsPrimitive && parameter.Type != typeof(bool) && parameter.Type != typeof(char),
                    IsDateTime = parameter is ScriptConstant && parameter.Type == typeof(DateTime),
                };

                // Stored values are matched by position in Sequence order, not by name, and
                // missing entries become empty text.
                var v = i > -1 && i < Link.Values.Length ? Link.Values[i] : "";
                // Dates and numbers are parsed with the invariant culture and become null when
                // parsing fails, while other kinds keep the raw text; for example "1.5" becomes
                // decimal 1.5, but "abc" for a number becomes null.
                editable.Value = editable.IsDateTime ? DateTime.TryParse(v, CultureInfo.InvariantCulture, out var d) ? d : null : editable.IsNumber ? decimal.TryParse(v, CultureInfo.InvariantCulture, out var n) ? n : null : v;

                parameters.Add(editable);
            }

            Parameters = parameters.ToArray();
        }

        public Task<bool> Ok()
        {
            Link.Name = Formula?.FileName ?? "";
            // Values are written in Sequence order, which matches the positional lookup in
            // OnFormulaChanged.
            Link.Values = Parameters?.OrderBy(x => x.Sequence).Select(x => x.Formatted()).ToArray() ?? [];

            return Task.FromResult(true);
        }

        public Task<bool> Cancel()
        {
            // Returns true without changing Link.
            return Task.FromResult(true);
        }
    }

    public class EditableScriptParameter
    {
        public int Sequence { get; set; }

        public string Name { get; set; } = "";

        public object? Value { get; set; }

        public bool IsVariable { get; set; }

        public bool IsString { get; set; }

        public bool IsNumber { get; set; }

        public bool IsDateTime { get; set; }

        public string Formatted()
        {
            // G29 keeps all significant digits and drops trailing zeros, so 1.50m becomes "1.5"; a
            // null Value gives empty text.
            if (IsNumber) return FormattableString.Invariant($"{Value:G29}");
            // The round-trip O format writes ISO 8601 text, which the invariant-culture parse
            // reads back.
            if (IsDateTime) return $"{Value:O}";
            return $"{Value}";
        }
    }
}
