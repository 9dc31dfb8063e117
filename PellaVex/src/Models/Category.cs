/*
 * Describes one menu category as read from JSON, with two possible id keys reconciled by
 * ResolvedId. The channel is normalised so blank input reads as "R", and a separate flag records
 * whether a channel was ever set.
 */
using System.Text.Json.Serialization;
using PellaVex.Helpers;

namespace PellaVex.Models;

public sealed class Category
{
    [JsonPropertyName("category_id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int CategoryId { get; set; }

    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Id { get; set; }

    /// <summary>
    /// Prefers category_id and falls back to id when it is 0; category_id 0 with id 7 gives 7, and
    /// both 0 gives 0.
    /// </summary>
    public int ResolvedId => CategoryId != 0 ? CategoryId : Id;

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("priority")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Priority { get; set; }

    [JsonPropertyName("attr")]
    public string Attr { get; set; } = "";

    [JsonPropertyName("market")]
    public string Market { get; set; } = "";

    [JsonIgnore]
    public bool HasChannel { get; private set; }

    [JsonPropertyName("channel")]
    public string Channel
    {
        // Blank or whitespace reads back as "R".
        get => string.IsNullOrWhiteSpace(_channel) ? "R" : _channel;
        set
        {
            // Set on every assignment, so callers can tell a channel given as blank, which also
            // reads "R", from one never assigned.
            HasChannel = true;
            _channel = string.IsNullOrWhiteSpace(value) ? "R" : value.Trim();
        }
    }

    private string _channel = "R";

    [JsonPropertyName("visible_online_menu")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int VisibleOnlineMenu { get; set; } = 1;

    [JsonPropertyName("visible_pos_menu")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int VisiblePosMenu { get; set; } = 1;
}
