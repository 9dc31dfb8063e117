using System.Windows.Data;
using System.Windows.Markup;

namespace PellaVex.Helpers;

/// <summary>
/// Binds a localized text to <see cref="UiLang"/>'s Lang, so the text
/// updates whenever the language changes.
/// </summary>
public sealed class LocExtension : MarkupExtension
{
    public LocExtension()
    {
    }

    /// <summary>
    /// Key defaults to empty when the parameterless constructor is used and no Key is set.
    /// </summary>
    public LocExtension(string key) => Key = key;

    public string Key { get; set; } = "";

    public bool Upper { get; set; }

    /// <summary>
    /// The binding watches Lang on the shared UiLang.Current, and the key travels as the converter
    /// parameter, so one converter serves every key.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding("Lang")
        {
            Source = UiLang.Current,
            Mode = BindingMode.OneWay,
            Converter = new LocConverter(Upper),
            ConverterParameter = Key
        }.ProvideValue(serviceProvider);
}
