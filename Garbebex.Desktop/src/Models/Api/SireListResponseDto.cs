using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Api;

public sealed record SireListResponseDto
{
    [JsonPropertyName("total")]
    public int? Total { get; init; }

    [JsonPropertyName("page")]
    public int? Page { get; init; }

    [JsonPropertyName("pageSize")]
    public int? PageSize { get; init; }

    /// <summary>
    /// No initializer, so if "records" is absent this stays null despite the non-nullable type.
    /// </summary>
    [JsonPropertyName("records")]
    public SireListItemDto[] Items { get; init; }
}
