/*
 * Groups one clipboard capture into a single record. From orders the items by type priority, makes
 * the first item the AppearItem and puts the rest in Collection. It also sums every item's size
 * and copies the hash and type from that first item. AllItems rebuilds the ordered list on each
 * read, and SearchContent is built from that list.
 */
namespace AnyPaste.Core;

/// <summary>封装系统剪贴板中的一组数据</summary>
public sealed record PasteData
{
    /// <summary>持久化后的主键</summary>
    public long? Id { get; set; }

    /// <summary>产生此内容的应用实例 ID</summary>
    public required string AppInstanceId { get; init; }

    /// <summary>是否收藏</summary>
    public bool Favorite { get; set; } = false;

    /// <summary>UI 上最具代表性的条目</summary>
    public PasteItem? AppearItem { get; set; }

    /// <summary>此数据聚合的所有条目集合</summary>
    public List<PasteItem> Collection { get; init; } = [];

    /// <summary>根据类型优先级自动判定的核心内容类型</summary>
    public required PasteType Type { get; set; }

    /// <summary>产生此内容的来源 App（macOS Bundle ID / Windows 进程名）</summary>
    public string? Source { get; init; }

    /// <summary>数据总大小（字节）</summary>
    public long Size { get; set; } = 0; 

    /// <summary>内容哈希，用于内容去重和同步冲突判定</summary>
    public required string Hash { get; set; }

    /// <summary>Unix 毫秒时间戳</summary>
    public long CreateTime { get; init; } = NowMillis();

    /// <summary>数据状态</summary>
    public PasteState State { get; set; } = PasteState.Loaded;

    /// <summary>是否来自局域网远程设备</summary>
    public bool Remote { get; init; } = false;

    /// <summary>
    /// Also the default for CreateTime, so each record is stamped with the UTC time of its
    /// construction.
    /// </summary>
    public static long NowMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // ── 计算属性 ──

    /// <summary>所有条目（含 AppearItem），按类型优先级排序</summary>
    public IReadOnlyList<PasteItem> AllItems
    {
        get
        {
            var result = new List<PasteItem>();
            // AppearItem always comes first, whatever its own priority; only Collection is sorted.
            if (AppearItem is not null) result.Add(AppearItem);
            result.AddRange([.. Collection.OrderBy(i => i.Type.Priority())]);
            return result;
        }
    }

    public DateTimeOffset CreateDate => DateTimeOffset.FromUnixTimeMilliseconds(CreateTime);

    /// <summary>搜索文本聚合，用于通过单一索引一次性覆盖预览和所有条目</summary>
    public string SearchContent
    {
        get 
        {
            // Null or empty search texts are dropped, so no doubled spaces appear; the result is
            // lowercased with invariant culture.
            return string.Join(" ", AllItems.Select(i => i.SearchText).Where(t => !string.IsNullOrEmpty(t))).ToLowerInvariant();
        }
    } 

    /// <summary>从 PasteItem 列表构建 PasteData</summary>
    public static PasteData? From(IReadOnlyList<PasteItem> items, string appInstanceId, string? source = null)
    {
        // Returns null for an empty list, because there is no item to pick as AppearItem.
        if (items.Count == 0) return null;
        // OrderBy is stable, so among items of equal priority the earliest in the input becomes
        // AppearItem.
        var sorted = items.OrderBy(i => i.Type.Priority()).ToList();
        var appear = sorted[0];

        return new PasteData
        {
            AppInstanceId = appInstanceId,
            AppearItem = appear,
            Collection = [.. sorted.Skip(1)],
            Type = appear.Type,
            Source = source,
            Size = items.Sum(i => i.Size),
            Hash = appear.Hash,
        };
    }
}
