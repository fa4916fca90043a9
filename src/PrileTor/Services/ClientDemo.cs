using System.Text.Json;
using WELVORO.Windows.Models;

namespace WELVORO.Windows.Services;

/// <summary>
/// Words shown before any account, and to learners without membership. Built locally, so the
/// batch is independent and marked as a local demo; LoadState keeps only revision 3.
/// </summary>
internal static class ClientDemo
{
    /// <summary>
    /// This id and every ItemId are 20 lowercase letters and digits; ItemId(0) is
    /// clientdemoword000001.
    /// </summary>
    private const string Root = "clientdemo0000000000";
    private const string Title = "体验词表";

    /// <summary>
    /// Each word also names the embedded resource ClientDemoAudio.&lt;word&gt;.mp3 that is spoken
    /// for it.
    /// </summary>
    private static readonly (string Word, string Ipa, string Part, string Zh, string En, string Example, string Translation)[] Words =
    [
        ("resilient", "rɪˈzɪliənt", "adj.", "有韧性的；能迅速恢复的", "able to recover quickly", "Children are often remarkably resilient.", "孩子们往往有惊人的恢复力。"),
        ("meticulous", "məˈtɪkjələs", "adj.", "一丝不苟的；极仔细的", "very careful about details", "She kept meticulous notes.", "她的笔记记得一丝不苟。"),
        ("ubiquitous", "juːˈbɪkwɪtəs", "adj.", "无处不在的", "seeming to be everywhere", "Phones are ubiquitous today.", "如今手机无处不在。"),
        ("eloquent", "ˈeləkwənt", "adj.", "雄辩的；有说服力的", "expressing ideas clearly and well", "He gave an eloquent speech.", "他作了一场雄辩的演讲。"),
        ("serendipity", "ˌserənˈdɪpəti", "n.", "意外发现珍奇事物的运气", "finding good things by chance", "We met by pure serendipity.", "我们纯属机缘巧合相遇。"),
    ];

    /// <summary>
    /// Ids come from a word's position in Words, so a word keeps the same id on every call;
    /// reordering Words changes them.
    /// </summary>
    private static string ItemId(int index) => $"clientdemoword{index + 1:000000}";

    /// <summary>shown: the first word is already on screen; otherwise no cursor yet.</summary>
    public static WelvoroBatch Batch(bool shown)
    {
        // A new element is built on each call, so server_time is the time of that call.
        var response = JsonSerializer.SerializeToElement(new
        {
            schema_version = 2,
            business_mode = Configuration.ClientEnvironment.BusinessMode,
            local_demo = true,
            selection_revision = 3,
            request_id = "client-demo",
            server_time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            scope_path_item_ids = new[] { Root },
            scope_root_item_id = Root,
            next_item_id = ItemId(0),
            batch_items = Words.Select((word, index) => new
            {
                item_id = ItemId(index),
                item_type = "word",
                title = word.Word,
                content_schema = "word_payload_v2",
                path_titles = new[] { Title },
                // Spoken from the client's embedded bank, as the demo has no audio URL.
                local_audio_resource = $"WELVORO.Windows.Resources.ClientDemoAudio.{word.Word}.mp3",
                payload = new
                {
                    schema_version = 2,
                    entry_type = "word",
                    lemma = word.Word,
                    definition = $"{word.Part} {word.Zh}",
                    pronunciations = new[] { new { variant = "us", ipa = word.Ipa, audio_url = "" } },
                    forms = new { },
                    resources = Array.Empty<object>(),
                    senses = new[]
                    {
                        new
                        {
                            sense_key = "1", part_of_speech = word.Part, definition_zh = word.Zh, definition_en = word.En,
                            examples = new[] { new { text = word.Example, translation = word.Translation } },
                        },
                    },
                },
            }).ToArray(),
        });
        // Both forms wrap the same response; only the cursor arguments differ.
        return shown ? new(response, 0, 1) : new(response);
    }

    /// <summary>The home data shown without an account's words.</summary>
    public static JsonElement Home(bool hasCredential) => JsonSerializer.SerializeToElement(new
    {
        schema_version = 1,
        business_mode = Configuration.ClientEnvironment.BusinessMode,
        local_demo = true,
        account = new { signed_in = hasCredential },
        selection = new { title = Title, word_count = Words.Length },
        notice = hasCredential ? "开通会员后即可学习自己选择的单词，当前展示体验词表。" : "登录 PrileTor 后即可学习自己选择的单词，当前展示体验词表。",
    });
}
