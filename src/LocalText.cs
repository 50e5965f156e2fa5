/*
 * Translates Chinese interface text into English or Japanese by scanning each string for known
 * Chinese phrases and substituting their counterparts; when the language is Chinese, strings are
 * returned unchanged. Each catalog row becomes an Entry that tests for its phrase at one position,
 * either by exact comparison or through an anchored regular expression whose capture groups fill
 * the placeholders of the target template. Build groups the entries by first character and orders
 * each group so the phrases with the most fixed text are tried first. Translate then walks the
 * input left to right, takes the first entry that matches at each position, translates captured
 * fragments recursively to a bounded depth, and copies unmatched characters through. T is the
 * public path into that scan: it takes the single lock, caches results per input string, and Set
 * clears that cache and advances Revision whenever the language actually changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace InFalsusPractice
{
    /// <summary>
    /// All mutable state is static and shared by every caller: one lock object guards the current
    /// language and the translation cache, so T, Set and the Language getter are serialized against
    /// each other, and Revision is the only member read without that lock. Translation itself runs
    /// while the lock is held, so one long translation delays every other T and Set call until it
    /// returns. The catalog and the entry map built from it are never modified by the shown code
    /// after initialization.
    /// </summary>
    public static class LocalText
    {
        /// <summary>
        /// One compiled catalog row, created only by Build and never changed afterwards because
        /// every field is readonly. Source is the Chinese key and serves three roles: it is the
        /// text compared in the literal branch, its first character selects the bucket in Build,
        /// and Translate checks it by value for the early/late separator rule. Changing a key
        /// therefore changes matching, bucketing and that rule together. Whether the translations
        /// are plain replacement text or format templates depends only on whether a pattern was
        /// supplied.
        /// </summary>
        private sealed class Entry
        {
            /// <summary>
            /// Must be non-empty, because Build reads its first character to pick a bucket. A key
            /// whose first character is an opening brace is filed under the '\0' bucket and is
            /// reached only through Translate's digit fallback.
            /// </summary>
            public readonly string Source;
            /// <summary>
            /// For entries built with a pattern this is a composite format string: {0}, {1} and so
            /// on refer to capture groups 1, 2 and onward, may appear in any order or be left out,
            /// and any index at or beyond the number of capture groups makes string.Format throw
            /// FormatException. Literal braces in such a template would have to be doubled. For
            /// entries without a pattern the text is appended exactly as written, braces included.
            /// </summary>
            public readonly string English;
            /// <summary>
            /// Follows the same placeholder rules as English. Translate picks it whenever the
            /// current language is not English, since Chinese never reaches Translate.
            /// </summary>
            public readonly string Japanese;
            /// <summary>
            /// Primary sort key in Build: the number of fixed characters left once every {n}
            /// placeholder is removed. Example: "保持{0}；" is 6 characters long but has LiteralLength
            /// 3. Sorting on this instead of the raw length stops placeholder markup from raising a
            /// template's priority.
            /// </summary>
            public readonly int LiteralLength;
            /// <summary>
            /// Null for literal entries; when set, Match takes the regex branch instead of the
            /// exact comparison.
            /// </summary>
            private readonly Regex _pattern;

            /// <summary>
            /// A null pattern makes a literal entry; a non-null pattern is compiled once here and
            /// reused for every later call.
            /// </summary>
            public Entry(string source, string english, string japanese, string pattern)
            {
                Source = source;
                English = english;
                Japanese = japanese;
                // Only brace-digit-brace groups are stripped, so "{0}" and "{12}" are removed
                // while a lone brace or "{a}" still counts. Example: "先练{0}，再接{1}。" has 12
                // characters; dropping "{0}" and "{1}" leaves 先练，再接。, a LiteralLength of 6.
                LiteralLength = Regex.Replace(source, @"\{\d+\}", "").Length;
                if (pattern != null)
                {
                    // Regex.Match(text, pos) begins scanning at pos but would otherwise search
                    // onward and could report a match starting later; the \G prefix forces the
                    // match to begin exactly at pos, which Translate's i += length relies on. The
                    // pattern is concatenated unchanged, so a top-level alternation would bind \G
                    // to its first branch only; alternatives must sit inside parentheses, as in
                    // "(偏早|偏晚|早|晚)". Each match attempt is limited to 50 ms.
                    _pattern = new Regex("\\G" + pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
                }
            }

            /// <summary>
            /// Returns true only when the entry matches starting exactly at pos and consumes at
            /// least one character, reporting that count in length. match is filled with the
            /// successful Match only on the regex branch and is null on the literal branch. pos
            /// must lie within 0..text.Length; Translate always passes a position inside the
            /// string.
            /// </summary>
            public bool Match(string text, int pos, out Match match, out int length)
            {
                // Both outputs must be assigned on every path. These defaults are what the literal
                // failure path returns; the regex path may replace match with an unsuccessful
                // Match before returning false, so match is meaningful only when the method
                // returns true, which is how Translate uses it.
                match = null;
                length = 0;
                // Literal entries compare the whole Source, placeholders and all, with no capture
                // and no formatting afterwards.
                if (_pattern == null)
                {
                    // The bounds test runs first so the ordinal comparison never reads past the
                    // end of text. Example: a 2-character Source at position 5 of a 6-character
                    // text gives 5 + 2 > 6, so the result is false without any comparison. The
                    // comparison is character by character with no culture rules, so full-width
                    // and half-width forms never match each other.
                    if (pos + Source.Length > text.Length ||
                        string.CompareOrdinal(text, pos, Source, 0, Source.Length) != 0)
                    {
                        return false;
                    }
                    // The consumed length is the full Source length, including any brace text it
                    // contains.
                    length = Source.Length;
                    return true;
                }

                // Only RegexMatchTimeoutException, raised by the 50 ms limit set in the
                // constructor, is caught here; any other exception reaches the caller. After a
                // timeout Translate goes on to the remaining candidates and, if none matches,
                // copies the character through.
                try
                {
                    // Anchored by \G, so this either matches at pos or fails; it never finds a
                    // later occurrence.
                    match = _pattern.Match(text, pos);
                    if (match.Success)
                    {
                        // The match length can exceed the LiteralLength used for sorting, because
                        // the captured text counts toward it.
                        length = match.Length;
                        // A zero-length success is rejected because Translate advances by length;
                        // accepting it would leave the index unchanged and the same entry would
                        // match again at the same place without end.
                        return length > 0;
                    }
                }
                catch (RegexMatchTimeoutException)
                {
                    // Treat pathological runtime text as ordinary text.
                }
                // Reached after an unsuccessful match or a timeout; for an unsuccessful match,
                // match still holds the failed Match object.
                return false;
            }
        }

        // The first string is the Chinese key, followed by its English and Japanese text.
        // An optional fourth string is the pattern whose groups fill the ordered placeholders.
        private static readonly string[][] Catalog =
        {
            new[] { "推荐难度不高于本谱面", "Practice at or below this difficulty", "この譜面以下の難しさで練習" },
            new[] { "缺少这张谱面的难度资料", "Difficulty data is missing for this chart", "この譜面の難易度データがありません" },
            new[] { "游戏等级 ", "Level ", "ゲーム内レベル " },
            new[] { "定数 ", "Constant ", "定数 " },
            new[] { "练习范围：", "Practice range: ", "練習する区間：" },
            new[] { "先练 {0} 附近的失误处。", "Start with the mistake around {0}.", "まず{0}付近のミスを練習。", @"先练 (.{1,32}?) 附近的失误处。" },
            new[] { "这次还有长条或空域失误，记得练完整条。", "A hold or Field also went wrong. Practise it from start to finish.", "ロングか空域でもミスあり。最後まで通して練習。" },
            new[] { "每次只试一种练法。前后更容易错，就换回原来的练法。", "Try one approach at a time. If the notes before or after get harder, go back to your previous approach.", "一度に試す練習方法は一つ。前後でミスが増えたら、元の方法に戻す。" },
            new[] { "长条一直按到尾，按别的键时别提前松手。", "Keep holds pressed to the end, including while you hit other notes.", "ロングは最後まで押し続け、他のキーを叩くときも離さない。" },
            new[] { "鼠标跟完空域，地键没音符时也别挪开。", "Follow the Field with your mouse to the end, even when there are no keyboard notes.", "地鍵がなくても、空域は最後までマウスで追う。" },
            new[] { "这段有几下按早了。留意第一下有没有抢拍，后面有没有越打越急；先别急着调延迟。", "Some hits here were early. Check whether you start ahead of the beat or rush the following notes. Keep your offset setting for now.", "この区間は早判定がいくつか。入りが早くないか、途中で急いでいないか確認。まず遅延設定はそのままで練習。" },
            new[] { "这段有几下按晚了。留意第一下有没有跟上节拍，后面有没有拖拍；先别急着调延迟。", "Some hits here were late. Check whether the first hit is on the beat and whether the following notes fall behind. Keep your offset setting for now.", "この区間は遅判定がいくつか。最初の打点と、その後のリズムが遅れていないか確認。まず遅延設定はそのままで練習。" },
            new[] { "这段有早也有晚。把常错的几下分开练，别整段一起提前或推后。", "Some hits were early and others late. Practise the ones you often miss separately, rather than shifting the whole passage earlier or later.", "早判定と遅判定の両方あり。よくミスする打点を分けて練習し、区間全体を前後にずらさない。" },
            new[] { "最后用原速，把前后几拍连起来打。", "Finish at the original speed, including a few beats before and after.", "最後は元の速度で、前後の数拍もつなげて叩く。" },

            new[] { "优先核对谱面对象：", "Inspect chart object first: ", "優先して確認する譜面オブジェクト：" },
            new[] { "这是本段最早记录到失误的离散对象位置，不代表致错原因或实际输入时刻。", "This is the earliest discrete object with a recorded mistake in this passage, not its cause or the actual input time.", "この区間でミスが記録された最初の離散オブジェクトの位置。原因や実際の入力時刻を示すものではない。" },
            new[] { "持续对象有失误记录；先核对整段保持及衔接，不能按对象起点排列实际掉判先后。", "A sustained object has a recorded mistake. Inspect its full duration and transitions; object start times cannot order the actual failures.", "継続オブジェクトにミスの記録あり。保持全体と接続を確認し、始点順を実際の失敗順と見なさない。" },
            new[] { "每次只改一项提示；保持原谱、设置和完整任务，分别复查目标与前后组。若目标变好却邻组或另一任务变差，先回退本次改动，再核对原因。", "Change one cue at a time. Keep the original chart, settings and complete tasks; recheck the target and adjacent groups separately. If the target improves but neighbors or another task worsen, revert this change and inspect why.", "一度に変える助言は一つ。元の譜面・設定・全タスクを保ち、対象と前後の組を別々に再確認。対象が改善しても隣接組や別タスクが悪化したら、変更を戻して原因を確認。" },
            new[] { "复测区间：", "Retest interval: ", "再確認区間：" },
            new[] { "先标出持续地键的起点和尾点；新落点照原顺序接入，勿为点按中断保持。", "Mark each keyboard hold's start and tail first. Add new hits in their original order without interrupting the hold.", "地鍵ロングの始点と終点を先に確認。新しい打点は元の順序で加え、保持を途切れさせない。" },
            new[] { "空域是持续鼠标任务，不把路径节点数成敲击，也不把地键空拍当作鼠标空闲。", "Field is a continuous mouse task. Do not count path nodes as hits or treat a keyboard rest as mouse idle time.", "空域は継続するマウス操作。経路の節点を打数に数えず、地鍵の休符をマウスの空き時間と見なさない。" },
            new[] { "慢练用于分清落点与衔接；随后回到原速，连同入口和出口复打同一段。", "Use slower play to clarify hits and transitions, then replay the same passage at original speed with its entry and exit.", "低速で打点と接続を整理した後、元の速度に戻し、進入と退出を含めて同じ区間を再試行。" },
            new[] { "本段至少两个不同落点偏早；复测时比较入口与组内间隔，不直接修改全局延迟。", "At least two distinct onsets here were early. Compare entry and within-group spacing on the retest; do not directly change global offset.", "この区間では異なる2打点以上が早判定。再試行で進入と組内間隔を比べ、全体の遅延設定を直接変更しない。" },
            new[] { "本段至少两个不同落点偏晚；复测时比较入口与组内间隔，不直接修改全局延迟。", "At least two distinct onsets here were late. Compare entry and within-group spacing on the retest; do not directly change global offset.", "この区間では異なる2打点以上が遅判定。再試行で進入と組内間隔を比べ、全体の遅延設定を直接変更しない。" },
            new[] { "本段记录早晚都有；分别核对各落点，不合并成单一偏移量。", "Both early and late grades occur here. Check the individual hits instead of collapsing them into one offset.", "この区間には早判定と遅判定の両方がある。各打点を確認し、単一のオフセットにまとめない。" },
            new[] { "后继点按变好不等于持续任务回稳；分别检查保持段与接回，整条判定不能定位掉判瞬间。", "Better following taps do not establish recovery of a sustained task. Check sustain and re-entry separately; an overall grade cannot locate the failed instant.", "後続の点押しが良くても継続操作の回復とは限らない。保持と接続を別々に確認。全体判定では失敗した瞬間は特定できない。" },
            new[] { "分别比较失误组和后继组；未完成原速复测，不把慢速通过视为已改善。", "Compare the failed group and the following group separately. Until retested at original speed, do not treat a slow pass as demonstrated improvement.", "失敗した組と後続の組を分けて比較。元の速度で再確認するまでは、低速での成功を改善の証明と見なさない。" },
            new[] { "失误长条所在组：", "Group containing the failed hold: ", "ミスしたロングを含む組：" },
            new[] { "整条判定不能定位起按失误；分别核对起点、保持和尾点，再接前后的鼠标动作。", "An overall hold grade cannot identify a press error. Check onset, sustain and tail separately, then connect the surrounding mouse actions.", "ロング全体の判定では押し始めのミスとは断定できない。始点・保持・終点を別々に確認し、前後のマウス動作へつなぐ。" },
            new[] { "失误在空拍后的重新进入。空拍只在心里数、不按键，再把首击与第二击成组；若首击稳了而第二击仍错，就重点练组内间隔。", "The mistake is the re-entry after a rest. Count the rest without pressing, then group the first two hits. If the first stabilizes but the second still fails, focus on the gap within that group.", "休符後の入り直しでミス。休符は数えるだけで押さず、最初の2打を一組に。1打目が安定しても2打目が崩れるなら、組内の間隔を重点練習。" },
            new[] { "失误衔接：", "Failed transition: ", "ミス周辺の接続：" },
            new[] { "保留长短节奏 2:1。", "Keep the 2:1 long–short rhythm.", "長短比2:1を維持。" },
            new[] { "保留长短节奏 3:1。", "Keep the 3:1 long–short rhythm.", "長短比3:1を維持。" },
            new[] { "失误位于折返后的 {0} 双押收尾。", "The mistake is the {0} chord ending after the reversal.", "折り返し後の{0}同時押しの締めでミス。", @"失误位于折返后的 (.*?) 双押收尾。" },
            new[] { "把点按与新长条起按成组，保持先后；也可把旧尾点单独作提示。", "Group the tap with the new hold press, keeping their order; alternatively cue the old tail separately.", "タップと次のロング開始を順序どおり一組に。前の終点を独立した目印にしてもよい。" },
            new[] { "比较点按和新长条；若长条更不稳，换用另一种分组。", "Compare the tap and new hold; if the hold worsens, try the other grouping.", "タップと新しいロングを比較し、ロングが不安定なら別の分け方へ。" },
            new[] { "若中间第二击仍偏早，重点练两对之间的长间隔。", "If the middle second hit stays early, focus on the longer gap between the two pairs.", "途中の2打目が早いなら、2組の間の長い間隔を重点練習。" },
            new[] { "前后这三枚点按有共同可选轨道：{0}；选一轨完成三次点按。", "These three taps share valid lanes: {0}; choose one lane for all three.", "3打に共通するレーン：{0}。一つ選んで3回入力。", @"前后这三枚点按有共同可选轨道：(.*?)；选一轨完成三次点按。" },
            new[] { "长条照常保持；比较松手前后的点按，只在保持中失误时再调整持键分配。", "Maintain the hold and compare taps before and after release; revise hold allocation only if errors occur during holding.", "ロングを維持し、離す前後のタップを比較。保持中だけ崩れるなら保持の分担を見直す。" },
            new[] { "共同部分：", "Matching component: ", "共通部分：" },
            new[] { "共同衔接：", "Matching transition: ", "共通の接続：" },
            new[] { "空域仍需维持；把地键出口与后继的 {0} 连练，别提前离开鼠标。", "Maintain the Field; connect the keyboard exit to the next {0} without leaving the mouse early.", "空域を維持し、地上入力の出口から次の{0}へ。早くマウスを離さない。", @"空域仍需维持；把地键出口与后继的 (.*?) 连练，别提前离开鼠标。" },
            new[] { "侧切中间有 {0} 轨二连，中间间隔更长。", "The side trill contains two hits on lane {0}, separated by a longer gap.", "側切の途中に{0}レーンの2連打があり、その間隔が長い。", @"侧切中间有 (.*?) 轨二连，中间间隔更长。" },
            new[] { "失误夹在换长条之间：{0} 松接 → 点按 → {1} 起按。", "Mistake in the hold handoff: release {0} → tap → press {1}.", "ロング切替中のミス：{0}を離す → タップ → {1}を押す。", @"失误夹在换长条之间：(.*?) 松接 → 点按 → (.*?) 起按。" },
            new[] { "失误靠近 {0} 尾点；先区分保持中和松接时。", "The mistake is near the {0} tail; compare holding with releasing.", "ミスは{0}の終点付近。保持中と離す時を分けて比較。", @"失误靠近 (.*?) 尾点；先区分保持中和松接时。" },

            new[] { "练这组：", "Practice this group: ", "練習する組：" },
            new[] { "失误在：", "Mistake in: ", "ミス位置：" },
            new[] { "保留长短节奏 {0}:1。", "Keep the {0}:1 long–short rhythm.", "長短比{0}:1を維持。" },
            new[] { "先接稳失误组，再带上后一组；Flick 用右手按标注方向滑动，同拍地键照常按下。", "Stabilize the entry to the failed group, then add the next group. Use the right hand for the indicated Flick direction; press simultaneous keyboard notes on their beat.", "ミスした組への接続を安定させてから次の組を加える。Flickは右手で指定方向へ滑らせ、同拍の地上入力も合わせる。" },
            new[] { "目标练法：", "Target drill: ", "候補区間の練習：" },
            new[] { "把中间点按与新长条起按成组；若长条更不稳，改用旧尾点作独立提示。", "Group the middle tap with the new hold press; if the hold worsens, use the old tail as a separate cue.", "途中のタップと次のロング開始を一組に。ロングが不安定なら前の終点を独立した目印に。" },
            new[] { "宽键可选：", "Wide-note choices: ", "幅広ノーツの候補：" },
            new[] { "；固定一处落点，重点练返回固定轨。", "; keep one choice and focus on returning to the fixed lane.", "。打点を固定して元のレーンへの戻りを練習。" },
            new[] { "保持轨不能重按；先核对宽键的可用落点。", "Do not re-press a held lane; check the available wide-note choices first.", "保持中のレーンを押し直さず、幅広ノーツの使用可能な打点を確認。" },
            new[] { "把前一单键与双押成组，双押同拍收尾，再接后继动作。", "Group the preceding single with the chord, land the chord together, then add the next action.", "直前の単押しと同時押しを一組にし、同時押しを揃えてから次の動作へ。" },
            new[] { "用两端重复轨作锚，重点比较换轨和回落哪一步不稳。", "Anchor on the repeated outer hits; compare the lane change with the return.", "両端の同じレーンを目印に、切り替えと戻りを比較。" },
            new[] { "三次重新按下成组，重点比较第二击与第三击，保留原谱空隙。", "Group three fresh presses; compare the second and third hits while preserving the gaps.", "3回の押し直しを一組に。譜面の間隔を保ち、2打目と3打目を比較。" },
            new[] { "保持还没结束；练中途接入后继动作，别提前松掉。", "The hold is still active; practice the inserted action without releasing early.", "保持はまだ続く。離さずに途中の動作へ接続する。" },
            new[] { "先练保持段出口，再连上后继动作；不把整条判定当作某个瞬间的失误。", "Practice the sustain exit, then add the next action. An overall sustain grade cannot pinpoint the failed instant.", "保持の出口から次の動作へ。全体判定からミスの瞬間は断定しない。" },
            new[] { "先练入口到目标落点，再连上后继动作，分别比较两处判定。", "Practice the entry to the target, then add the next action and compare both judgements.", "入口から対象の打点を練習し、次の動作を加えて両方の判定を比較。" },

            new[] { "同时保持：", "Keep holding: ", "同時に保持：" },
            new[] { "；每个宽长条只需选一处保持。", "; choose one valid position for each wide hold.", "。幅広ロングはそれぞれ1か所を選んで保持。" },
            new[] { "空域仍需维持，练完键盘动作还要接回鼠标。", "Maintain the Field and connect the keyboard exit to the next mouse action.", "空域を維持し、地上入力の出口を次のマウス動作につなぐ。" },
            new[] { "；只拆练这一部分，不是整段同配置。", "; practice this component only—the full transition differs.", "。この部分だけの練習で、区間全体が同じ配置ではない。" },
            new[] { "本次失误所在动作组：", "Action group containing the recorded mistake: ", "記録されたミスを含む動作グループ：" },
            new[] { "进入该组：", "Entry into that group: ", "そのグループへの接続：" },
            new[] { "该组后接：", "Exit to the next group: ", "次のグループへの接続：" },
            new[] { "这里只定位已记录失误及其前后衔接，不代表相邻动作也失误或鼠标是原因。", "This locates the recorded mistake and its surrounding transitions; it does not imply adjacent mistakes or a mouse-related cause.", "記録されたミスと前後の接続を示します。隣接動作のミスやマウスが原因だとは断定しません。" },
            new[] { "共同节奏（地键＋Flick）：", "Joint rhythm (keyboard + Flick): ", "共通リズム（地上＋Flick）：" },
            new[] { "Flick（鼠标，方向未限定）", "Flick (mouse; direction unspecified)", "Flick（マウス・方向指定なし）" },
            new[] { "Flick（鼠标向右）", "Flick (mouse right)", "Flick（マウス右方向）" },
            new[] { "Flick（鼠标向左）", "Flick (mouse left)", "Flick（マウス左方向）" },
            new[] { "相邻动作组间隔：", "Adjacent action-group intervals: ", "隣接する動作グループの間隔：" },
            new[] { "共同节奏长短比例：", "Joint rhythm long/short ratio: ", "共通リズムの長短比：" },
            new[] { "长条起按", "Hold press", "ロング押し始め" },
            new[] { "方括号内为同拍协同，不是键盘多押；箭头保留先后。右手按标注方向滑动，左手按地键原时序；对照失误所在组与下一组，检查键盘到鼠标或鼠标到键盘的衔接。空域不计作一击，持续空域与长条仍需维持。",
                "Brackets group simultaneous keyboard/mouse actions, not keyboard chords; arrows retain the order. Slide the mouse with the right hand in the indicated direction and keep the left-hand keyboard timing. Compare the failed group and the next group at each keyboard/mouse transition. Field is not a hit; maintain ongoing Fields and Holds.",
                "角括弧は同時の連携動作で、鍵盤の同時押しではありません。矢印は順序を示します。右手は指定方向へマウスを滑らせ、左手は元のタイミングで入力します。失敗したグループと次のグループで、鍵盤とマウスの接続を確認してください。空域は一打に数えず、継続中の空域とロングは維持します。" },
            new[] { "天地协同", "Keyboard and mouse coordination", "地上入力とマウスの連携" },
            new[] { "空域移动", "Field movement", "空域移動" },
            new[] { "空域折返", "Field reversal", "空域折り返し" },
            new[] { "持续对象范围：{0}。", "Sustained interval: {0}.", "継続区間：{0}。", @"持续对象范围：([^。]+)。" },
            new[] { "保持期间在 {0} 还有 {1}；将这次接入与尾点 {2} 分开练，不把中途任务当成长条已经结束。", "During the sustain, {1} arrives at {0}. Practice this entry separately from the hold end at {2}; the intervening task does not end the hold.", "保持中の{0}に{1}が入る。この接続と終点{2}を分けて練習し、途中の課題でロングが終わったとは考えない。", @"保持期间在 ([^ ]+) 还有 ([^；]+)；将这次接入与尾点 ([^ ]+) 分开练，不把中途任务当成长条已经结束。" },
            new[] { "尾点 {0} 后在 {1} 接 {2}；先练持续段出口到这次接入。", "After the end at {0}, connect {2} at {1}. Practice the sustained exit into this entry first.", "終点{0}の後、{1}で{2}へ接続。まず保持区間の出口からこの入りを練習。", @"尾点 ([^ ]+) 后在 ([^ ]+) 接 ([^；]+)；先练持续段出口到这次接入。" },
            new[] { "把进入与尾点分成两个检查点，按目标范围维持，分别比较起按和松接处的判定。", "Use entry and end as separate checkpoints. Maintain the target range and compare the start with the release/connection.", "入りと終点を別々の確認点にし、対象範囲を維持して始点と離し・接続の判定を比較。" },
            new[] { "同拍任务组", "simultaneous task group", "同拍の課題群" },
            new[] { "点按范围", "tap hit range", "単押しの判定範囲" },
            new[] { "对应配置：{0}。", "Your configuration: {0}.", "対応する配置：{0}。", @"对应配置：([^。]*)。" },
            new[] { "共同衔接：{0}；只对应这部分进入或接回，鼠标任务按目标时序处理。", "Shared transition: {0}. This matches that entry/return component; follow the target's mouse timing separately.", "共通の接続：{0}。この入り・戻り部分が対応し、マウス課題は対象の時系列に従う。", @"共同衔接：([^；]+)；只对应这部分进入或接回，鼠标任务按目标时序处理。" },
            new[] { "共同部分：{0}。目标未确认包含本局同一种完整衔接，用于基础部分练习。", "Shared component: {0}. The same full transition is not confirmed in the target; use this for component practice.", "共通部分：{0}。今回と同じ接続全体は未確認なので、基礎部分の練習に使う。", @"共同部分：([^。]+)。目标未确认包含本局同一种完整衔接，用于基础部分练习。" },
            new[] { "目标落点的空域阶段与本局不同，只拆练键盘部分。", "The Field stage at this target point differs from your play; isolate the keyboard component here.", "対象打点の空域段階は今回と異なるため、ここでは鍵盤部分を分けて練習。" },
            new[] { "Flick 前后的鼠标接回", "mouse transitions around Flick", "Flick前後のマウス接続" },
            new[] { "空域维持与出口", "Field sustain and exit", "空域の維持と出口" },
            new[] { "长条进入与持续保持", "hold entry and sustain", "ロングの入りと保持" },
            new[] { "侧轨重新落键", "fresh side-key presses", "側レーンの押し直し" },
            new[] { "宽键择轨落点", "lane choice for wide notes", "幅広ノーツの選択レーン" },
            new[] { "地键进入与接回", "ground-key entry and return", "地上鍵の入りと接続" },
            new[] { "（整条判定）", " (whole-object judgement)", "（全体判定）" },
            new[] { "对应本局：{0}；{1}。", "Your play: {0}; {1}.", "今回のプレイ：{0}、{1}。", @"对应本局：([^；]+)；([^。]*)。" },
            new[] { "本局衔接：{0}。", "Your transition: {0}.", "今回の接続：{0}。", @"本局衔接：([^。]+)。" },
            new[] { "目标轨序按原谱方向显示。", "Target lanes use the original chart orientation.", "対象のレーン順は原譜の向きで表示。" },
            new[] { "此项鼠标任务更重，作为进阶项，先练基础项。", "This has heavier mouse demands. Treat it as advanced practice after the basic option.", "こちらはマウス負担が高い発展練習。先に基礎項目を練習。" },
            new[] { "共同条件：输入类型、落点可选范围与持续保持对象匹配。目标细节暂缺，不将本局整段解法搬过去。", "Input type, hit range and retained objects match. Target details are unavailable; do not transfer the entire solution from this play.", "入力種別・判定範囲・保持物は一致。対象の詳細がないため、今回の解法全体は移さない。" },
            new[] { "按标注区间核对目标配置后练习；没有目标衔接证据时不指定具体分组。", "Check the target within the marked interval. No specific grouping is prescribed without target-transition evidence.", "指定区間の配置を確認して練習。対象の接続証拠がなければ具体的な分け方は指定しない。" },
            new[] { "目标对应点：{0}；轨序：{1}。", "Target point: {0}; sequence: {1}.", "対象打点：{0}、レーン順：{1}。", @"目标对应点：([^；]+)；轨序：([^。]+)。" },
            new[] { "旧长条尾点 {0}，点按 {1}，新长条起点 {2}。可选分组：旧尾与点按一组，或点按与新长条起按一组；比较中间点按和新长条两处判定，保留两处都更稳定的分组。", "Old hold end {0}, tap {1}, new hold start {2}. Group the old end with the tap, or the tap with the new start. Compare both outcomes and keep a grouping that stabilizes both.", "旧ロング終点{0}、単押し{1}、新ロング始点{2}。旧終点＋単押し、または単押し＋新始点で分ける。単押しと新ロング両方の判定を比較し、両方が安定する分け方を残す。", @"旧长条尾点 ([^，]+)，点按 ([^，]+)，新长条起点 ([^。]+)。可选分组：旧尾与点按一组，或点按与新长条起按一组；比较中间点按和新长条两处判定，保留两处都更稳定的分组。" },
            new[] { "宽键可选落点：{0}。分别练进入宽键与返回固定轨；如果返回不稳，保留已选落点，把宽键后的返回单独成组。", "Wide-note options: {0}. Compare entry and return. If the return is unstable, keep the chosen lane and group the return separately.", "幅広ノーツの選択位置：{0}。入りと固定レーンへの戻りを別々に練習。戻りが不安定なら位置は固定し、戻りだけを分ける。", @"宽键可选落点：([^。]+)。分别练进入宽键与返回固定轨；如果返回不稳，保留已选落点，把宽键后的返回单独成组。" },
            new[] { "宽键与持续长条范围重叠，实际选键未知；先核对保持方案，不建议在保持轨上重按。", "The wide note overlaps retained-hold ranges and the chosen key is unknown. Check the hold plan first; re-pressing a held lane is not prescribed.", "幅広ノーツと保持範囲が重なり、実際の選択キーは不明。保持方法を先に確認し、保持中レーンの押し直しは勧めない。" },
            new[] { "从前一单键到双押间隔 {0} ms；把双押当作独立收尾拍，两枚同拍落下，再接后继任务，不把前一单键和双押合成同拍。", "The single-to-chord gap is {0} ms. Treat the chord as its own closing beat, land both notes together, then connect the next task; keep the preceding single separate.", "直前の単押しから同時押しまで{0} ms。同時押しを独立した終端拍にして2つを揃え、次へ接続。直前の単押しとは同拍にしない。", @"从前一单键到双押间隔 ([0-9]+) ms；把双押当作独立收尾拍，两枚同拍落下，再接后继任务，不把前一单键和双押合成同拍。" },
            new[] { "这里的前后间隔是 {0} / {1} ms；以两端重复轨的落点为锚，比较中间落点与返回落点，分别检查进入和回落。", "The gaps are {0} / {1} ms. Anchor the repeated outer lane and compare the middle hit with the return, checking entry and return separately.", "前後間隔は{0} / {1} ms。両端の反復レーンを基準に、中間打点と戻りを比較して入り・戻りを別々に確認。", @"这里的前后间隔是 ([0-9]+) / ([0-9]+) ms；以两端重复轨的落点为锚，比较中间落点与返回落点，分别检查进入和回落。" },
            new[] { "这里的前后间隔是 {0} / {1} ms；把三次重新按下成组，比较第二击与第三击；保留原谱空隙，不用延长上一击代替下一击。", "The gaps are {0} / {1} ms. Group three fresh presses and compare the second and third hits. Keep the chart's gaps; extending a press does not replace the next hit.", "前後間隔は{0} / {1} ms。3回の押し直しをまとめ、2打目と3打目を比較。元の隙間を保ち、押し続けて次の打点に代えない。", @"这里的前后间隔是 ([0-9]+) / ([0-9]+) ms；把三次重新按下成组，比较第二击与第三击；保留原谱空隙，不用延长上一击代替下一击。" },
            new[] { "前置任务 {0}，目标落点 {1}，后继任务 {2}；先固定这一组的入口，把目标落点与后继接回连练，比较两处判定。", "Previous task {0}, target hit {1}, next task {2}. Fix the entry grouping, connect the target to the next task, and compare both outcomes.", "前の課題{0}、対象打点{1}、次の課題{2}。入りを固定して対象から次への接続を練習し、両方の判定を比較。", @"前置任务 ([^，]+)，目标落点 ([^，]+)，后继任务 ([^；]+)；先固定这一组的入口，把目标落点与后继接回连练，比较两处判定。" },
            new[] { "以标出的对应点为练习核心，连同片段内实际前后任务复打；未保留的衔接不补成已确认解法。", "Center practice on the marked point and its recorded neighbors. Unavailable transitions are not treated as verified solutions.", "示した打点と記録された前後課題を中心に練習。未記録の接続を確認済み解法にはしない。" },
            new[] { "目标的持续长条分别覆盖：{0}；范围属于各自对象，不是同时按下全部覆盖轨。", "Sustained objects cover {0}. Each range belongs to one object, not a requirement to press every covered lane.", "対象の継続物の範囲：{0}。各範囲は1つの物で、全レーンを同時押しする意味ではない。", @"目标的持续长条分别覆盖：([^；]+)；范围属于各自对象，不是同时按下全部覆盖轨。" },
            new[] { "对应点仍有空域；下一鼠标任务：{0} {1}。把当前任务出口接到这里，不当作持续离鼠窗口。", "A Field is active here; next mouse task: {1} at {0}. Connect the current exit to it; this is not a continuous off-mouse window.", "この打点で空域が継続中。次は{0}の{1}。現在の出口から接続し、継続してマウスを離せる時間とは考えない。", @"对应点仍有空域；下一鼠标任务：([^ ]+) ([^。]+)。把当前任务出口接到这里，不当作持续离鼠窗口。" },
            new[] { "长条进入／保持／退出", "Hold entry / sustain / exit", "ロングの入り／保持／出口" },
            new[] { "空域保持→后继鼠标任务", "Field sustain -> next mouse task", "空域保持→次のマウス課題" },
            new[] { "前置鼠标任务→Flick→后继鼠标任务", "Previous mouse task -> Flick -> next mouse task", "前のマウス課題→Flick→次のマウス課題" },
            new[] { "长条起点", "hold start", "ロング始点" },
            new[] { "尾点", "hold end", "終点" },
            new[] { "点按", "tap", "単押し" },
            new[] { "宽键", "wide note", "幅広ノーツ" },
            new[] { "双押", "chord", "同時押し" },
            new[] { "短暂异常候选 {0}/{1}（{2}）；仅同类输入、持键结构及当前天空任务类型前后较好的孤立／短串失误按 0.35／0.60 降权，不视作全任务恢复。不能从判定证明走神。",
                "Possible brief outliers: {0}/{1} ({2}). Only isolated/short misses bracketed by better outcomes under matching input types, held-object structures and current sky-task types receive 0.35/0.60 weights. This does not certify full-task recovery or distraction.",
                "一時的な異常候補 {0}/{1}（{2}）。同種入力・保持物・現在の空域条件が一致し、前後の判定が良い単発／短いミスだけ重み0.35／0.60。全課題の回復や注意散漫を証明するものではない。",
                @"短暂异常候选 ([0-9]+)/([0-9]+)（([^）]+)）；仅同类输入、持键结构及当前天空任务类型前后较好的孤立／短串失误按 0.35／0.60 降权，不视作全任务恢复。不能从判定证明走神。" },
            new[] { "宽长条仍是单个持续对象；可先固定一个命中位置保持到尾点，再比较自由轨的进入和返回，不把覆盖轨数当作同时按键数。",
                "A wide hold is one sustained object. Try keeping one chosen hit position to its end and compare entry/return on the free lanes; its covered lane count is not a simultaneous-key count.",
                "幅広ロングも1つの継続オブジェクト。選んだ位置を終点まで保つ案で自由レーンの入りと戻りを比較し、幅のレーン数を同時押し数と考えない。" },
            new[] { "前后固定在 {0}，但中间宽键不包含这条轨，不能按成同轨三连。", "The outer hits use lane {0}, but the wide middle note does not include it. A three-hit same-lane route is unavailable.", "前後は{0}レーンだが、中央の幅広ノーツにそのレーンは含まれない。同レーン3連打にはできない。", @"前后固定在 ([^，]+)，但中间宽键不包含这条轨，不能按成同轨三连。" },
            new[] { "可选路线：{0}；宽键只需一次输入。", "Optional routes: {0}. The wide note requires one input.", "選択ルート：{0}。幅広ノーツへの入力は1回。", @"可选路线：([^；]+)；宽键只需一次输入。" },
            new[] { "把进入宽键和返回固定轨分开比较：若宽键稳定而返回仍失误，保留落点选择，改练宽键到下一次固定轨的接回。",
                "Compare entry into the wide note with the return to the fixed lane. If the wide hit is stable but the return fails, keep the chosen lane and practice that return transition.",
                "幅広ノーツへの入りと固定レーンへの戻りを別々に比較。幅広側が安定して戻りで失敗するなら、選択レーンを保って戻りの接続を練習。" },
            new[] { "宽键包含前后固定轨，但该轨仍有长条保持，不把重新按下当作默认解法。", "The wide note includes the outer lane, but a hold is still active there. Re-pressing it is not the default plan.", "幅広ノーツは前後の固定レーンを含むが、そこでロングを保持中。押し直しを標準解法にはしない。" },
            new[] { "可选路线：{0}；先核对长条尾点与返回固定轨的顺序，不能为点按中断长条。", "Optional route: {0}. Check the hold end and return order; do not interrupt the hold for the tap.", "選択ルート：{0}。ロング終点と固定レーンへの戻り順を確認し、単押しのために保持を切らない。", @"可选路线：([^；]+)；先核对长条尾点与返回固定轨的顺序，不能为点按中断长条。" },
            new[] { "谱面在该落点仍有持续空域；后继鼠标任务是 {0} {1}。", "At this chart onset a Field is still active. The next mouse task is {1} at {0}.", "失敗打点では空域が継続中。次のマウス課題は{0}の{1}。", @"谱面在该落点仍有持续空域；后继鼠标任务是 ([^ ]+) ([^。]+)。" },
            new[] { "空域段起点", "Field segment start", "空域区間の始点" },
            new[] { "可选分组：把本组地键出口与这次鼠标任务连练；空域仍需维持，不能把整段键盘配置当成持续离鼠窗口。",
                "Optional grouping: connect the ground-key exit to this mouse task. Maintain the active Field; the keyboard phrase is not one continuous off-mouse window.",
                "分け方の選択：地上鍵の出口と次のマウス課題を接続して練習。空域を維持し、鍵盤区間全体をマウスから手を離せる時間とは考えない。" },

            new[] { "侧切夹二连", "Side trill with inner double tap", "側切＋内側2連打" },
            new[] { "折返收尾双押偏早", "Early exit chord after return", "折り返し終端の同時押しがEarly" },
            new[] { "折返收尾双押失误", "Exit-chord error after return", "折り返し終端の同時押しミス" },
            new[] { "折返接双押", "Return into chord", "折り返しから同時押し" },
            new[] { "失误位于折返后的 {0} 双押收尾；不能仅凭配置名称就归因于转向。",
                "The errors are in the exit chord {0} after the return; the pattern name alone does not implicate the pivot.",
                "ミスは折り返し後の{0}同時押し終端。配置名だけで折り返し動作が原因とは言えない。",
                @"失误位于折返后的 (.{1,200}?) 双押收尾；不能仅凭配置名称就归因于转向。" },
            new[] { "这次双押两枚都偏早，优先核查收尾拍的进入。", "Both chord notes were early; first check entry into the ending beat.", "今回の同時押しは両方Early。まず終端拍への入りを確認。" },
            new[] { "从 {0} 到双押是 {1} ms，前一次换轨是 {2} ms。", "The gap from {0} to the chord is {1} ms; the preceding lane-change gap is {2} ms.", "{0}から同時押しまで{1} ms。その前のレーン移動は{2} ms。",
                @"从 (.{1,200}?) 到双押是 (.{1,200}?) ms，前一次换轨是 (.{1,200}?) ms。" },
            new[] { "可选练法：在返回键后心里补一个等分脉冲但不按键，再落双押；或把双押当作下一组的重音，避免沿用转向处的短间隔。",
                "Option: count one equal pulse without pressing after the return hit, then play the chord. Alternatively, treat the chord as the next group’s accent rather than continuing the pivot’s shorter spacing.",
                "案：戻り打点の後、押さずに等間隔の1拍を数えてから同時押し。または同時押しを次組のアクセントにし、折り返しの短い間隔を引きずらない。" },
            new[] { "可选练法：将返回键与双押单独成组，再带上完整去程；比较双押收尾与转向处的判定，不将两处混为一种失误。",
                "Option: group the return hit with the chord, then include the full outgoing run. Compare exit-chord and pivot judgements separately.",
                "案：戻り打点と同時押しを1組にし、次に往路全体を加える。終端同時押しと折り返し点の判定は別々に比較。" },

            new[] { "侧切中间有 {0} 轨二连，间隔是 {1} ms，并非均匀交替。", "This side trill contains a double tap on lane {0}, with gaps of {1} ms, not uniform alternation.", "この側切は途中に{0}レーンの2連打が入り、間隔は{1} ms。等間隔の交互ではない。",
                @"侧切中间有 (.{1,200}?) 轨二连，间隔是 (.{1,200}?) ms，并非均匀交替。" },
            new[] { "可选分组：按 {0} 分成两对，中间保留较长间隔；也可用中间两次同轨输入作锚点，把侧轨分别接在两端。",
                "Group {0} into two pairs with the longer gap between them. Alternatively, anchor the rhythm on the two inner repeated hits and attach the side hits at either end.",
                "{0}を2組に分け、組間の長い間隔を保つ。または中央の同レーン2打を目印にし、両端に側レーンを接ぐ。",
                @"可选分组：按 (.{1,200}?) 分成两对，中间保留较长间隔；也可用中间两次同轨输入作锚点，把侧轨分别接在两端。" },
            new[] { "分别检查侧轨入口、中间第二击和侧轨出口；若第二击仍提前，先核查两对之间是否仍按短间隔接入，而不是继续加快切换。",
                "Check side entry, the second inner hit, and side exit separately. If the second hit is still early, check whether the pair-to-pair gap is being shortened instead of speeding up the switches.",
                "側レーンの入り・中央2打目・側レーンへの戻りを別々に確認。2打目がまだ早いなら、切替を速めず、組間まで短間隔で入っていないか確認。" },
            new[] { "前后这三枚点按有共同可选轨道：{0}。可选解法是固定其中一轨完成这三次点按，减少临时选落点；不需要把宽键覆盖的轨道都按下。",
                "These three taps share valid lanes: {0}. Optionally use one common lane for all three to reduce last-moment target selection. A wide note does not require every covered lane.",
                "前後の3打に共通して使えるレーン：{0}。その1レーンに固定すれば直前の選択を減らせる。幅広ノーツの全レーンを押す必要はない。",
                @"前后这三枚点按有共同可选轨道：(.{1,200}?)。可选解法是固定其中一轨完成这三次点按，减少临时选落点；不需要把宽键覆盖的轨道都按下。" },
            new[] { "按各长条原来的起落处理，分别比较保持中和释放后的宽键判定；若固定落点后仍只在保持中失误，再核查持键与点按的分配，而不是继续换宽键落点。",
                "Keep the holds’ original onsets and ends, and compare wide-note judgements during and after the hold. If errors remain only during the hold with a fixed target, check hold/tap coordination instead of changing the wide-note target again.",
                "長押しの開始と終了は元のまま、保持中と解除後の幅広ノーツ判定を比較。打点固定後も保持中だけ崩れるなら、打点を変え続けず保持とタップの分担を確認。" },
            new[] { "失误夹在换长条之间：{0} 尾点 {1}，随后 {2} 在 {3} 起按。", "The error falls between holds: {0} ends at {1}, then {2} begins at {3}.", "ミスは長押し切替の間：{0}が{1}で終わり、続く{2}は{3}で押し始める。",
                @"失误夹在换长条之间：(.{1,200}?) 尾点 (.{1,200}?)，随后 (.{1,200}?) 在 (.{1,200}?) 起按。" },
            new[] { "方案一：把旧长条尾点作为独立提示，中间点按另起节奏；方案二：把中间点按与新长条起按归为一组，保持两个先后打点。",
                "Option 1: cue the old hold end separately and restart the rhythm at the intervening tap. Option 2: group that tap with the new hold onset, retaining two sequential inputs.",
                "案1：前の長押し終点を別の合図にし、間のタップでリズムを取り直す。案2：タップと次の長押し開始を1組と捉える。2打の順序は保つ。" },
            new[] { "比较中间点按与新长条：若只改善点按而长条更差，改用尾点独立提示；若两者都改善，保留新组入口。不能仅凭长条整体判定断定起按失败。",
                "Compare the intervening tap and new hold. If the tap improves but the hold worsens, try a separate hold-end cue. If both improve, keep the new grouping. A whole-hold grade alone cannot establish a failed onset.",
                "間のタップと次の長押しを比較。タップだけ改善して長押しが悪化するなら終点を別の合図にする。両方改善するなら新しい分け方を残す。長押し全体の判定だけで開始時の失敗とは断定できない。" },
            new[] { "本段轨序：{0}。", "Lane sequence: {0}.", "レーン順：{0}。", @"本段轨序：(.{1,200}?)。" },
            new[] { "去程：{0}；回程：{1}。", "Outgoing: {0}; returning: {1}.", "往路：{0}、復路：{1}。", @"去程：(.{1,200}?)；回程：(.{1,200}?)。" },
            new[] { "对照 {0} 核对同拍任务与前后衔接；判定只能定位失误，不能证明某根手指的动作。", "Check simultaneous tasks and surrounding transitions in {0}. Judgements locate errors, not a particular finger action.", "{0}の同時操作と前後の接続を確認。判定はミスの位置を示すが、特定の指の動きまでは分からない。",
                @"对照 (.{1,200}?) 核对同拍任务与前后衔接；判定只能定位失误，不能证明某根手指的动作。" },
            new[] { "当前记录只定位到该落点，尚不足以区分节奏、换轨或操作衔接问题；不据此指定指法。", "The record locates this hit, but cannot yet distinguish rhythm, lane changes or coordination. No fingering is prescribed.", "記録から打点は分かるが、リズム・レーン移動・接続のどれが原因かは未確定。運指は断定しない。" },
            new[] { "本次落在空拍后的重新进入（{0}），下一击是 {1}。", "The error is at the re-entry after an empty pulse ({0}); the next hit is {1}.", "ミスは空拍後の入り直し（{0}）。次の打点は{1}。",
                @"本次落在空拍后的重新进入（(.{1,200}?)），下一击是 (.{1,200}?)。" },
            new[] { "方案一：在 {0} 心里保留一拍但不按键，再接首击；方案二：把前一组末击到本组首击当成两拍跨度，以首击重新分组。",
                "Option 1: count the pulse at {0} without pressing, then enter. Option 2: count two pulses from the previous group’s last hit to this first hit, and regroup from it.",
                "案1：{0}は押さずに1拍数え、次で入る。案2：前組の最後から今回の最初までを2拍と捉え、最初の打点から組み直す。",
                @"方案一：在 (.{1,200}?) 心里保留一拍但不按键，再接首击；方案二：把前一组末击到本组首击当成两拍跨度，以首击重新分组。" },
            new[] { "复打时分别看首击和第二击：若首击恢复而第二击仍失误，优先核查组内间隔；若仍从首击开始失误，继续核查空拍后的进入。",
                "Check the first and second hits separately. If the first recovers but the second still fails, check spacing within the group. If the first still fails, revisit the re-entry after the empty pulse.",
                "最初と2打目を別々に確認。最初だけ改善したら組内の間隔を確認し、最初から崩れるなら空拍後の入りを再確認する。" },
            new[] { "落点紧邻 {0} 的尾点 {1}（相隔 {2} ms），先区分保持阶段和松接阶段。",
                "The hit is close to the end of {0} at {1} ({2} ms apart). Separate the sustained phase from the release transition.",
                "打点は{0}の終点{1}に近い（差{2} ms）。保持中と離して接ぐ場面を分けて確認。",
                @"落点紧邻 (.{1,200}?) 的尾点 (.{1,200}?)（相隔 (.{1,200}?) ms），先区分保持阶段和松接阶段。" },
            new[] { "可选练法：先比较同段中长条仍持续时的自由轨动作，再把练习入口移到该长条起点之前，观察错误是否只在尾点附近出现。",
                "Optional drill: compare the free-lane pattern while the hold is still active, then start practice before the hold onset and check whether errors occur only near its end.",
                "練習案：同区間の長押し保持中の自由レーン動作と比較。開始位置を長押し開始前に移し、終点付近だけでミスするか確認。" },
            new[] { "若只在松接时出现，就把尾点当作独立提示，保留自由轨原来的节奏分组；若保持阶段也同样失误，则先练自由轨配置。长条最差判定本身不能证明松早或松晚。",
                "If errors occur only at release, cue the hold end separately while keeping the free-lane rhythm grouping. If they also occur during the hold, work on that free-lane pattern first. A whole-hold grade does not establish an early or late release.",
                "離す接続だけで崩れるなら、自由レーンのリズム分けは保ち、終点を別の合図にする。保持中も崩れるなら自由レーン配置から練習。長押し全体の判定だけで早離し・遅離しとは断定できない。" },
            new[] { "这次失误位于折返的{0}，转向点是 {1}。", "The error is at the {0} of the return staircase; the pivot is {1}.", "今回のミスは折り返しの{0}。折り返し点は{1}。",
                @"这次失误位于折返的(.{1,200}?)，转向点是 (.{1,200}?)。" },
            new[] { "这次失误位于折返的{0}。", "The error is at the {0} of the return staircase.", "今回のミスは折り返しの{0}。",
                @"这次失误位于折返的(.{1,200}?)。" },
            new[] { "转向键", "pivot hit", "折り返し打点" },
            new[] { "回程第一键", "first returning hit", "戻りの1打目" },
            new[] { "回程第二键", "second returning hit", "戻りの2打目" },
            new[] { "可选分组：把去程和回程分开记，但 {0} 只算一次；或把 {1} 当作跨转向的三击组，练习入口保留去程。",
                "Grouping options: separate outgoing and returning runs, counting {0} once; or group {1} as three hits across the pivot. Include the outgoing entry when practising.",
                "分け方案：往路と復路を分け、{0}は1回だけ数える。または{1}を折り返しをまたぐ3打として捉える。練習には往路の入りを含める。",
                @"可选分组：把去程和回程分开记，但 (.{1,200}?) 只算一次；或把 (.{1,200}?) 当作跨转向的三击组，练习入口保留去程。" },
            new[] { "比较两种分组后的转向键与回程首键；若只改善回程，就保留跨转向分组，别把整个楼梯都当成速度不足。",
                "Compare pivot and first-return judgements under both groupings. If only the return improves, keep the cross-pivot grouping instead of treating the entire staircase as a speed problem.",
                "両方の分け方で折り返し点と戻り1打目を比較。戻りだけ改善するなら折り返しをまたぐ分け方を残し、階段全体の速度不足とは決めつけない。" },
            new[] { "本次落在 {0} 的{1}。", "The error is at the {1} of {0}.", "今回のミスは{0}の{1}。",
                @"本次落在 (.{1,200}?) 的(.{1,200}?)。" },
            new[] { "换轨键", "lane-change hit", "移動先の打点" },
            new[] { "回落键", "return hit", "戻り打点" },
            new[] { "入口", "entry", "入り" },
            new[] { "可选解法：用 {0} 的两次落点作为节奏锚点，把 {1} 放在中间；也可按换轨成对分组，但下一组仍接原来的回落键。",
                "Option: anchor the rhythm on the two {0} hits, placing {1} between them. Alternatively, group lane changes in pairs, keeping the original return as the next group’s entry.",
                "解法案：{0}の2打をリズムの目印にし、{1}を間に置く。またはレーン移動を2打ずつ捉え、元の戻り打点を次組の入りにつなぐ。",
                @"可选解法：用 (.{1,200}?) 的两次落点作为节奏锚点，把 (.{1,200}?) 放在中间；也可按换轨成对分组，但下一组仍接原来的回落键。" },
            new[] { "先比较换轨键和回落键的判定：若中间键稳定而回落出错，重点练返回衔接；若两者一起偏移，检查入口分组。",
                "Compare lane-change and return judgements. If the middle hit is stable but the return fails, focus on the return transition. If both shift, check the entry grouping.",
                "移動先と戻りの判定を比較。中間が安定して戻りで崩れるなら戻り接続を重点にする。両方ずれるなら入りの分け方を確認。" },

            new[] { "六键占用", "Six-key demand", "6キー占有" },
            new[] { "重复长短节奏 {0}；按长短间隔分组，失误键前后间隔另列。", "Repeating long-short rhythm {0}: group by long and short gaps. Gaps before and after the failed hit are listed separately.", "反復する長短リズム{0}：長短の間隔で分ける。失敗打点の前後間隔は別記。", @"重复长短节奏 ([^；]+)；按长短间隔分组，失误键前后间隔另列。" },
            new[] { "节奏比例 {0}；按长间隔／短间隔分组，不改成均匀交替。", "Rhythm {0}: group long and short gaps; do not turn it into even alternation.", "リズム{0}：長短の間隔で分け、等間隔にしない。", @"节奏比例 ([^；]+)；按长间隔／短间隔分组，不改成均匀交替。" },
            new[] { "失误键前后起点间隔 {0} ms。", "Onset gaps before / after the failed hit: {0} ms.", "失敗打点の前後の開始間隔：{0} ms。", @"失误键前后起点间隔 (.{1,200}?) ms。" },
            new[] { "此前两个起点间隔 {0} ms。", "Two onset gaps leading into the failed hit: {0} ms.", "失敗打点までの直前2つの開始間隔：{0} ms。", @"此前两个起点间隔 (.{1,200}?) ms。" },
            new[] { "按 {0} 选择大小键的单次命中位置；先固定每枚宽键选哪轨，再检查失误前后的两次转换。", "Choose one hit lane per wide note in {0}; keep that route fixed and check the transitions around the error.", "{0}の大小ノーツで入力する位置を選ぶ。幅広ノーツの選択レーンを固定し、失敗前後の接続を確認。", @"按 ([^ ]+) 选择大小键的单次命中位置；先固定每枚宽键选哪轨，再检查失误前后的两次转换。" },
            new[] { "失误落点：{0}。", "Failed hit: {0}.", "失敗した打点：{0}。", @"失误落点：(.{1,200}?)。" },
            new[] { "失误长条：{0}（整条判定，无法定位掉判瞬间）。", "Failed sustain: {0} (whole-note grade; failed tick unknown).", "失敗した長押し：{0}（全体判定。失敗tickは不明）。", @"失误长条：(.{1,200}?)（整条判定，无法定位掉判瞬间）。" },
            new[] { "相邻间隔 {0} ms。", "Adjacent gaps: {0} ms.", "前後の間隔：{0} ms。", @"相邻间隔 (.{1,200}?) ms。" },
            new[] { "按 {0} 数清每次重新按下；只检查失误击与前一击之间是否完成释放，不用延长前一击代替本次输入。", "Count each new press in {0}. Check release between the failed hit and the previous hit; holding the previous press is not a new input.", "{0}の押し直しを数える。失敗打点と前打点の間で離せたか確認。押し続けても次の入力にはならない。", @"按 (.{1,200}?) 数清每次重新按下；只检查失误击与前一击之间是否完成释放，不用延长前一击代替本次输入。" },
            new[] { "把转向键当作两段的共同支点：按 {0} 连练，转向键只打一次；重点接住 {1} 处的转换，不把去程末键和回程首键挤在一起。", "Join both directions at the pivot: {0}. Hit the pivot once and connect the return at {1}; keep the outgoing and returning hits separate.", "折り返しを支点に{0}を接続。支点は1回だけ押し、{1}への戻りをつなぐ。往路末尾と復路先頭を同時押しにしない。", @"把转向键当作两段的共同支点：按 (.{1,200}?) 连练，转向键只打一次；重点接住 (.{1,200}?) 处的转换，不把去程末键和回程首键挤在一起。" },
            new[] { "按 {0} 分成单键／双押两组；先检查失误侧与另一侧是否同拍，再把单键插回两次双押之间，保留原间隔。", "Group {0} into singles and chords. Check whether both chord lanes land together, then insert the single at its original interval.", "{0}を単押しと同時押しに分ける。失敗側と反対側が揃うか確認後、元の間隔で単押しを戻す。", @"按 (.{1,200}?) 分成单键／双押两组；先检查失误侧与另一侧是否同拍，再把单键插回两次双押之间，保留原间隔。" },
            new[] { "先保留连续三击的轨道节奏，再只在原来的双押拍加入另一轨；复打时检查新增轨是否带跑了后一次连击。", "Keep the three repeated hits, adding the other lane only at its chord beat. Check whether that addition disturbs the next repeated hit.", "3連打のリズムを保ち、同時押しの拍だけ別レーンを加える。追加後の連打がずれないか確認。" },
            new[] { "按 {0} 固定两轨各自的落点；以失误键前一次同轨为起点，跨过换轨后再落回，避免换轨时将两次输入合成同拍。", "Fix each lane in {0}. Start at the previous hit on the failed lane, cross to the other lane and return; keep the two inputs separate.", "{0}の各レーンを固定。失敗レーンの前打点から別レーンを経て戻る。切り替えを同時押しにしない。", @"按 (.{1,200}?) 固定两轨各自的落点；以失误键前一次同轨为起点，跨过换轨后再落回，避免换轨时将两次输入合成同拍。" },
            new[] { "按 {0} 逐轨接入；把失误轨及前后各一轨作为一组，检查跨到下一轨时是否漏掉当前轨，最后接上下一组首键。", "Follow {0}. Group the failed lane with one hit on either side; check the current hit before moving on, then connect the next group.", "{0}を順につなぐ。失敗レーンと前後1打を一組にし、次へ移る際の抜けを確認して次の組へ接続。", @"按 (.{1,200}?) 逐轨接入；把失误轨及前后各一轨作为一组，检查跨到下一轨时是否漏掉当前轨，最后接上下一组首键。" },
            new[] { "对照 {0}，从上一个鼠标落点接入本次滑动，再接下一次鼠标操作；单独检查换向是否跨过本次要求方向。", "For {0}, connect the previous mouse hit to this flick and the next action. Check the reversal against the required direction.", "{0}で前のマウス打点から今回のFlick、次の操作へつなぐ。切り返しが指定方向に合うか確認。", @"对照 (.{1,200}?)，从上一个鼠标落点接入本次滑动，再接下一次鼠标操作；单独检查换向是否跨过本次要求方向。" },
            new[] { "沿 {0} 复打整条；把进入空域、路径转向、离开空域分开核对，先定位哪段掉判，再选择对应衔接练习。", "Replay the full {0}. Check entry, turns and exit separately to locate the failure before choosing a transition drill.", "{0}全体を再試行。空域への進入、転向、退出を分けて失敗箇所を探し、その接続を練習。", @"沿 (.{1,200}?) 复打整条；把进入空域、路径转向、离开空域分开核对，先定位哪段掉判，再选择对应衔接练习。" },
            new[] { "复打时分别检查起点、保持过程和尾点；这次记录不能判断哪一步掉判，不要先把问题归因于松手。", "Check onset, sustain and release separately. This record cannot identify the failed phase; do not assume an early release.", "始点・保持・終点を分けて確認。この記録では失敗箇所を特定できないため、早離しと決めつけない。" },
            new[] { "对照 {0} 复打失误落点与下一组；同拍键保持合齐，不用同时按下替代先后输入。", "Use {0} to replay the failed hit into the next group. Align chords, but keep sequential inputs separate.", "{0}の失敗打点から次の組へ再試行。同時押しは揃え、順次入力とは区別する。", @"对照 (.{1,200}?) 复打失误落点与下一组；同拍键保持合齐，不用同时按下替代先后输入。" },
            new[] { "保持至尾点：{0}；只在剩余轨道练上述转换。", "Hold until: {0}. Practise the transition on the remaining lanes.", "保持する終点：{0}。残りのレーンで上記の切り替えを練習。", @"保持至尾点：(.{1,200}?)；只在剩余轨道练上述转换。" },
            new[] { "宽键只需一次输入：可选三连 {0}，或切 {1}；选定后连同入口固定练同一解法。", "A wide note takes one input: choose three hits {0}, or a trill {1}. Keep the chosen route consistent through the entry.", "幅広ノーツは1入力。3連打{0}、またはトリル{1}を選び、進入から同じ解法で練習。", @"宽键只需一次输入：可选三连 (.{1,200}?)，或切 (.{1,200}?)；选定后连同入口固定练同一解法。" },
            new[] { "可尝试借手：从 {0} 后准备，{1} 前接回鼠标；固定空域须先停到覆盖范围，持续长条不可中断。", "Optional hand transfer: prepare after {0}, return to the mouse before {1}. Place the cursor in the fixed Field intersection first and maintain all holds.", "借り手を試す場合：{0}後に準備し、{1}前にマウスへ戻す。固定空域の範囲にカーソルを置き、長押しを途切れさせない。", @"可尝试借手：从 (.{1,200}?) 后准备，(.{1,200}?) 前接回鼠标；固定空域须先停到覆盖范围，持续长条不可中断。" },
            new[] { "锁手配置", "Hold-lock pattern", "拘束配置" },
            new[] { "锁手＋", "Hold-lock + ", "拘束＋" },
            new[] { "普通楼梯", "Slow staircase", "低速階段" },
            new[] { "楼梯", "Staircase", "階段" },
            new[] { "折返楼梯", "Returning staircase", "折り返し階段" },
            new[] { "三纵夹双押", "Triple jack with chord", "同時押し入り3連打" },
            new[] { "宽键配置", "Wide-note options", "幅広ノーツ配置" },
            new[] { "侧切", "Side-lane trill", "サイド切り替え" },
            new[] { "切", "Trill", "切り替え" },
            new[] { "可选解法：", "Optional: ", "任意の解法：" },
            new[] { "曲首", "song start", "曲頭" },
            new[] { "曲尾", "song end", "曲末" },
            new[] { "本局不计入长期记忆", "Exclude this run from memory", "今回を長期記憶から除外" },
            new[] { "本局已排除长期记忆", "Run excluded from memory", "今回の長期記憶を除外済み" },
            new[] { "侧轨失误位置：", "Side-lane errors:", "サイドの失敗位置：" },
            new[] { "正文滚轮查看", "Scroll text for more", "本文はホイールでスクロール" },
            new[] { "进阶练习", "Advanced practice", "応用練習" },
            new[] { "基础练习", "Base practice", "基本練習" },
            new[] { "先保持{0}，单练插入的{1}；各长条按自己的尾部松开。", "Hold {0} while practising {1}; release each hold at its own end.", "{0}を保持して{1}を練習。各長押しはそれぞれの終点まで保つ。", @"先保持([^，]{1,60})，单练插入的([^；]{1,40})；各长条按自己的尾部松开。" },
            new[] { "持键夹", "Holds + ", "保持中の" },
            new[] { "各持续长条", "the active holds", "継続中の各長押し" },
            new[] { "各长条按自己的尾部松开。", "Release each hold at its own end.", "各長押しをそれぞれの終点まで保つ。" },
            new[] { "保持{0}时，", "While holding {0}, ", "{0}を保持し、", @"保持([^；。]{1,60})时，" },
            new[] { "保持{0}；", "Hold {0}; ", "{0}を保持し、", @"保持([^；。]{1,60})；" },
            new[] { "空域同步保持，地键保留间隔。", "Track Field; keep key spacing.", "空域を保ち、地上の間隔を維持。" },
            new[] { "同拍 Flick 与地键合齐。", "Align the flick and key hit.", "同拍のFlickと地上入力をそろえる。" },
            new[] { "本段及衔接未发现天键；先核对键位，再考虑双手分工。", "No air inputs in this section or its transitions; check bindings before two-hand play.", "区間と前後に空中入力はない。キー配置を確認してから両手分担を検討。" },
            new[] { "空域有共同停留位置；先核对进出段的鼠标衔接，再考虑借用右手。", "Hold a shared Field position; check mouse entry/return before using the right hand.", "空域に共通の停止位置がある。右手を使う前にマウスの入りと戻りを確認。" },
            new[] { "本段连同前后衔接需要鼠标，先按左手键盘、右手鼠标练。", "Mouse needed through this section and its transitions; start with left hand on keys, right on mouse.", "前後を含めマウスが必要。まず左手キーボード・右手マウスで練習。" },
            new[] { "未见天键，双手方案仍需核对键位与衔接。", "No air inputs; check bindings and transitions before two-hand play.", "空中入力なし。両手案はキー配置と前後の接続を確認。" },
            new[] { "空域可固定停留，借右手前先练鼠标接回。", "Shared Field position; rehearse mouse return first.", "空域は固定可能。右手を使う前にマウスへの戻りを練習。" },
            new[] { "右手需顾鼠标，地键先按左手方案练。", "Mouse: right hand. Practise keys with left first.", "右手はマウスへ。地上入力はまず左手で練習。" },
            new[] { "先单练前后两次 Flick 的换向，在各自落点完成滑动，再接回整段。", "Practise the two opposite mouse flicks at their respective hit times, then restore the section.", "前後の逆方向Flickを各打点で行い、区間全体へ戻す。" },
            new[] { "先让鼠标保持在这段空域范围内，确认整段覆盖，再接前后移动。", "Keep the mouse within this Field for its full duration, then connect the surrounding movement.", "マウスをこの空域内に最後まで保ち、前後の移動につなぐ。" },
            new[] { "同时存在地键保持，鼠标操作时也要维持键盘长条。", "Keyboard holds overlap this action; sustain them while performing the mouse input.", "キーボード長押しが重なる。マウス操作中も長押しを保つ。" },
            new[] { "建议：放慢确认 Flick 的鼠标滑动方向与落点，再接回整段。", "Slow down to confirm the mouse flick direction and hit time, then restore the section.", "減速してFlickのマウス方向と打点を確認し、区間へ戻す。" },
            new[] { "建议：让鼠标跟准空域范围与移动路径，再接回整段。", "Follow the Field area and path with the mouse, then restore the section.", "マウスで空域の範囲と経路を追い、区間へ戻す。" },
            new[] { "先用鼠标沿这段空域走完整条，再接前后路径。", "Follow this entire Field path with the mouse, then connect the surrounding paths.", "マウスでこの空域を最後まで追い、前後の経路につなぐ。" },
            new[] { "先按{0}练清侧轨落点和前后衔接；确认 L/R 方向。", "Practise the side-lane hits and transitions in {0}; confirm L/R.", "{0}のサイド打点と前後の接続を練習し、L/Rを確認。", @"先按([^练]{1,100})练清侧轨落点和前后衔接；确认 L/R 方向。" },
            new[] { "按{0}练侧轨落点与衔接。", "Practise the side hits and transitions in {0}.", "{0}のサイド打点と接続を練習。", @"按([^练]{1,100})练侧轨落点与衔接。" },
            new[] { "天地配合", "Mouse and keyboard coordination", "マウスとキーボードの連携" },
            new[] { "Flick段", "Flick section", "Flick区間" },
            new[] { "空域段", "Field section", "空域区間" },
            new[] { "空域保持", "Field tracking", "空域保持" },
            new[] { "空域保持段", "Field tracking section", "空域の保持区間" },
            new[] { "空域：左→右", "Field: left→right", "空域：左→右" },
            new[] { "空域：右→左", "Field: right→left", "空域：右→左" },
            new[] { "空域", "Field", "空域" },
            new[] { "Flick换向", "Flick reversal", "Flick切り返し" },
            new[] { "Flick衔接", "Flick transitions", "Flick接続" },
            new[] { "Flick换向落点", "Flick reversal hit", "Flick切り返しの打点" },
            new[] { "Flick落点", "Flick hit", "Flickの打点" },
            new[] { "Flick：向右", "Flick: right", "Flick：右" },
            new[] { "Flick：向左", "Flick: left", "Flick：左" },
            new[] { "先单练前后两次 Flick 的换向，在各自落点完成滑动；不要用键盘连打代替。", "Practise the two opposite mouse flicks at their respective hit times; keyboard jacks do not perform these actions.", "前後の逆方向Flickを各打点で行う。キーボードの連打では代用できない。" },
            new[] { "先单练这次 Flick 的鼠标滑动，确认方向与落点，再接前后操作。", "Practise this mouse flick with its direction and timing, then reconnect the surrounding actions.", "このFlickのマウス操作を方向と打点に合わせて練習し、前後につなぐ。" },
            new[] { "单练两次 Flick 的反向衔接，保留各自落点。", "Practise the two opposite flicks at their original hit times.", "逆方向の2回のFlickを元の打点でつなぐ。" },
            new[] { "单练这次 Flick 的方向和落点，再接前后操作。", "Practise this flick direction and timing, then reconnect.", "このFlickの方向と打点を確認し、前後につなぐ。" },
            new[] { "先让鼠标保持在这段空域范围内，再接前后移动；不要把路径节点当成需要反复按键的音符。", "Keep the mouse within this Field, then connect the surrounding movement. Path nodes are not repeated keyboard hits.", "マウスをこの空域内に保ち、前後の移動につなぐ。経路の節点はキーボード連打ではない。" },
            new[] { "鼠标保持在空域内，再接前后移动。", "Keep the mouse in the Field and connect the movement.", "マウスを空域内に保ち、前後の移動につなぐ。" },
            new[] { "同时跟住空域，地键仍按原间隔落下。", "Keep tracking the Field while playing the keyboard notes at their original spacing.", "空域を追いながら、キーボードは元の間隔で押す。" },
            new[] { "同拍空域与地键对齐，再连接后续操作。", "Align the Field and keyboard inputs on this beat, then reconnect.", "この拍の空域とキーボードを合わせ、後続へつなぐ。" },
            new[] { "同拍还有 Flick，先拆清鼠标滑动与键盘落点，再合齐。", "A flick shares this beat: separate the mouse movement from the keyboard hit, then align them.", "同拍にFlickがある。マウスの動きとキーボードの打点を分けてから合わせる。" },
            new[] { "跳拍（2:1）", "Swing (2:1)", "ハネリズム（2:1）" },
            new[] { "跳拍（3:1）", "Swing (3:1)", "ハネリズム（3:1）" },
            new[] { "跳拍入口", "Swing entry", "ハネリズムの入口" },
            new[] { "跳拍短间隔落点", "Hit after the short swing gap", "短い間隔の後の打点" },
            new[] { "跳拍长间隔落点", "Hit after the long swing gap", "長い間隔の後の打点" },
            new[] { "先保持2:1的长短节奏，不要打成等间隔；", "Keep the 2:1 long/short rhythm instead of even spacing; ", "2:1の長短を保ち、等間隔にしない。" },
            new[] { "先保持3:1的长短节奏，不要打成等间隔；", "Keep the 3:1 long/short rhythm instead of even spacing; ", "3:1の長短を保ち、等間隔にしない。" },
            new[] { "保留2:1长短比例；", "Keep the 2:1 long/short ratio; ", "2:1の長短を保つ。" },
            new[] { "保留3:1长短比例；", "Keep the 3:1 long/short ratio; ", "3:1の長短を保つ。" },
            new[] { "掐缝 · 六键保持", "Adjacent-key fingering · six holds", "隣接2鍵の同指押し・6鍵保持" },
            new[] { "掐缝 · 六键同押", "Adjacent-key fingering · six keys", "隣接2鍵の同指押し・6鍵同時押し" },
            new[] { "掐缝 · 六键占用", "Adjacent-key fingering · key demand", "隣接2鍵の同指押し・キー占有" },
            new[] { "掐缝 · 持键交互", "Adjacent-key fingering · held trill", "隣接2鍵の同指押し・保持と交互" },
            new[] { "多键保持夹交互", "Held keys with a trill", "複数キー保持中の交互" },
            new[] { "六键约束中的落点", "Hit under six-key demand", "6鍵占有中の打点" },
            new[] { "持键交互中的落点", "Hit in the held-key trill", "保持中の交互の打点" },
            new[] { "本条判定覆盖整段；先练这里的重叠约束。", "This hold is graded as a whole; practise the overlap without assuming which tick failed. ", "長押し全体の判定です。失敗時刻を断定せず重なる配置を練習。" },
            new[] { "本条按整段判定；", "This hold is graded as a whole; ", "長押し全体の判定。" },
            new[] { "同指", "same finger", "同じ指" },
            new[] { "若{0}对应相邻实体键，可用同一指同时压住；其余{1}按原分工处理，地键与天键保持原时序。", "If {0} are neighboring physical keys, press both with one finger. Handle {1} with the remaining fingers and preserve the original ground/air timing.", "{0}が隣接する実キーなら同じ指で同時に押す。残る{1}は元の分担で処理し、地上・空中入力の時刻を保つ。", @"若([1-4]\+[1-4])对应相邻实体键，可用同一指同时压住；其余([LR1-4+]{1,20})按原分工处理，地键与天键保持原时序。" },
            new[] { "若{0}对应相邻实体键，试同指压住；其余{1}保持原时序。", "If {0} are neighboring physical keys, try pressing both with one finger; keep {1} on the original timing.", "{0}が隣接する実キーなら同じ指で押し、残る{1}は元の時刻で処理。", @"若([1-4]\+[1-4])对应相邻实体键，试同指压住；其余([LR1-4+]{1,20})保持原时序。" },
            new[] { "若{0}对应相邻实体键，可用同一指同时保持，腾出手指练{1}交互；其他持键与交互保持原时序。", "If {0} are neighboring physical keys, hold both with one finger, freeing fingers for {1}; preserve all hold and alternating-hit timing.", "{0}が隣接する実キーなら同じ指で保持し、空いた指で{1}を交互に打つ。各保持と交互の時刻は変えない。", @"若([1-4]\+[1-4])对应相邻实体键，可用同一指同时保持，腾出手指练([LR1-4]→[LR1-4]→[LR1-4])交互；其他持键与交互保持原时序。" },
            new[] { "若{0}对应相邻实体键，同指保持后练{1}交互。", "If {0} are neighboring physical keys, hold both with one finger and practise {1}.", "{0}が隣接する実キーなら同じ指で保持し、{1}の交互を練習。", @"若([1-4]\+[1-4])对应相邻实体键，同指保持后练([LR1-4]→[LR1-4]→[LR1-4])交互。" },
            new[] { "子弹", "Two-hit burst", "2連打" },
            new[] { "三纵", "Triple jack", "3連打" },
            new[] { "纵连", "Jack run", "縦連" },
            new[] { "长纵", "Long jack", "長い縦連" },
            new[] { "裤衩", "Single–split chord", "単押し・両隣同時押し" },
            new[] { "子弹首击", "First burst hit", "2連打の1打目" },
            new[] { "子弹第二击", "Second burst hit", "2連打の2打目" },
            new[] { "三纵第{0}击", "Triple-jack hit {0}", "3連打の{0}打目", @"三纵第([1-3])击" },
            new[] { "裤衩单键", "Single before/after split chord", "両隣同時押しと接続する単押し" },
            new[] { "裤衩双押中的落点", "Hit within the split chord", "両隣同時押しの打点" },
            new[] { "先练{0}，分清单键与两侧双押；双押同拍合齐，再接后一组。", "Practise {0}: separate the single from the flanking chord; align both chord notes, then join the next group.", "{0}を練習。単押しと両隣同時押しを区別し、同時押しをそろえて次へ。", @"先练([LR0-9+→\[\]–-]{1,120})，分清单键与两侧双押；双押同拍合齐，再接后一组。" },
            new[] { "练{0}，双押合齐后接下一组。", "Practise {0}; align the chord, then join the next group.", "{0}の同時押しをそろえ、次へつなぐ。", @"练([LR0-9+→\[\]–-]{1,120})，双押合齐后接下一组。" },
            new[] { "单练{0}轨两次落点，保留两击间隔；第二击后接下一组，不把两击压成一次。", "Practise two hits on lane {0}; keep their spacing and join the next group after hit two.", "{0}レーンを2打。間隔を保ち、2打目から次の配置へつなぐ。", @"单练([LR1-4])轨两次落点，保留两击间隔；第二击后接下一组，不把两击压成一次。" },
            new[] { "从前一组接入{0}轨三次落点，保持谱面间隔，最后接后一组。", "Enter the three hits on lane {0} from the previous group, keep the chart spacing, then join the following group.", "前の配置から{0}レーンの3打へ入り、譜面の間隔を保って次へ。", @"从前一组接入([LR1-4])轨三次落点，保持谱面间隔，最后接后一组。" },
            new[] { "先练第二击到第三击，再接回{0}轨三次落点，保持谱面间隔，最后接后一组。", "Practise hits two to three, then restore all three hits on lane {0} with their original spacing and exit.", "2～3打目を練習し、{0}レーンの3打全体へ戻して元の間隔で次へ。", @"先练第二击到第三击，再接回([LR1-4])轨三次落点，保持谱面间隔，最后接后一组。" },
            new[] { "单练{0}，每次抬起后再按；先稳住谱面间隔，再接前后段。", "Practise {0}, releasing between hits; keep the chart spacing, then join both transitions.", "{0}を一打ずつ離して押す。譜面の間隔を保ち、前後をつなぐ。", @"单练([LR0-9+→\[\]–-]{1,120})，每次抬起后再按；先稳住谱面间隔，再接前后段。" },
            new[] { "练{0}轨两击，第二击接下一组。", "Practise two hits on lane {0}, then exit after hit two.", "{0}レーンの2打目から次へつなぐ。", @"练([LR1-4])轨两击，第二击接下一组。" },
            new[] { "练{0}轨三击，第二、三击打清后接下一组。", "Practise three hits on lane {0}; clarify hits two and three, then exit.", "{0}レーンの2～3打目を明確にし、次へつなぐ。", @"练([LR1-4])轨三击，第二、三击打清后接下一组。" },
            new[] { "按{0}练大小键连续落点，保留各键的可命中范围；先降速逐击打清，再接前后段。", "Practise the mixed note widths in {0} within their hit ranges; clarify each hit slowly, then join both transitions.", "{0}の大小ノーツを各判定範囲内で練習。低速で一打ずつ確認し、前後をつなぐ。", @"按([LR0-9+→\[\]–-]{1,120})练大小键连续落点，保留各键的可命中范围；先降速逐击打清，再接前后段。" },
            new[] { "按{0}打清大小键，再接前后段。", "Clarify the mixed-width hits in {0}, then join both transitions.", "{0}の大小ノーツを明確に打ち、前後をつなぐ。", @"按([LR0-9+→\[\]–-]{1,120})打清大小键，再接前后段。" },
            new[] { "同配置曲", "Practice matches", "練習候補" },
            new[] { "从间隔变化前两键接入，再接后一组。", "Start two notes before the interval change, then join the next group. ", "間隔が変わる二打前から入り、次の配置へつなぐ。" },
            new[] { "练入口到失误后的衔接。", "Practise the entry through the error. ", "入口からミス後の接続まで練習。" },
            new[] { "练末尾到下一组的衔接。", "Practise the ending into the next group. ", "末尾から次の配置への接続を練習。" },
            new[] { "从失误前一组接入。", "Start one group before the error. ", "ミスの一組前から接続。" },
            new[] { "连打：保留重复间隔，逐次抬起再按。", "Jacks: keep the spacing; release between hits.", "連打：間隔を保ち、一打ずつ離して押す。" },
            new[] { "切换：先拆清单双押，再合回原节奏。", "Switching: separate singles/chords, then restore the rhythm.", "切り替え：単押しと同時押しを分け、元のリズムへ。" },
            new[] { "短纵连：与前后转换一起练，别只截重复键。", "Minijacks: include both transitions, not only repeated hits.", "短い縦連：繰り返しだけでなく前後の接続も練習。" },
            new[] { "变节奏：保留间隔比例，分清变密和留空。", "Rhythm change: keep interval ratios; separate bursts and gaps.", "リズム変化：間隔の比率を保ち、密集と間を区別。" },
            new[] { "片段练习", "Segment drill", "区間練習" },
            new[] { "整曲练习", "Whole-chart drill", "全曲練習" },
            new[] { "不高于当前已确认定数", "At or below confirmed constant", "確認済みの現在定数以下" },
            new[] { "片段只练标注区间", "Segments: practise marked times", "区間候補は指定範囲を練習" },
            new[] { "记忆", "Memory", "記憶" },
            new[] { "同配置 · 不高于当前定数", "Same pattern; at or below current constant", "同配置・現在の定数以下" },
            new[] { "仅列已确认定数", "Confirmed constants only", "確認済み定数のみ" },
            new[] { "配置占比", "Pattern share", "配置割合" },
            new[] { "配置库不可用", "Pattern index unavailable", "配置索引を読み込めません" },
            new[] { "此谱面尚未收录", "Chart not indexed yet", "未収録の譜面です" },
            new[] { "谱面已变化，等待配置库更新", "Chart changed; index update needed", "譜面変更のため索引更新が必要です" },
            new[] { "此谱面定数尚未确认", "Chart constant not confirmed", "この譜面の定数は未確認です" },
            new[] { "暂无符合条件的同配置谱面", "No matching chart within these limits", "条件に合う同配置の譜面はありません" },
            new[] { "正在生成谱面预览…", "Preparing chart preview…", "譜面プレビューを準備中…" },
            new[] { "播放倍速", "Playback speed", "再生速度" },
            new[] { "已记忆倍速", "Saved speed", "保存した速度" },
            new[] { "音高：不变调", "Pitch: preserve", "Pitch：維持" },
            new[] { "音高：随速度变调", "Pitch: follow speed", "Pitch：速度に連動" },
            new[] { "保留原音高 · 慢速可能发毛", "Original pitch; slow audio may sound rough", "元の音高を維持・低速時は音が荒れる場合あり" },
            new[] { "慢放音高降低 · 减少处理杂音", "Lower pitch when slowed; less processing noise", "低速では音高も低下・処理ノイズを軽減" },
            new[] { "游戏暂停中", "Game paused", "ゲーム一時停止中" },
            new[] { "继续倒计时", "Resume countdown", "カウント再開" },
            new[] { "暂停倒计时", "Pause countdown", "カウント停止" },
            new[] { "继续播放", "Resume", "再開" },
            new[] { "暂停", "Pause", "一時停止" },
            new[] { "回到 A", "Return to A", "A に戻る" },
            new[] { "A / B 循环区间", "A / B loop range", "A / B ループ区間" },
            new[] { "未设置", "Not set", "未設定" },
            new[] { "设为预览", "Use preview", "プレビュー位置" },
            new[] { "区间 ", "Range ", "区間 " },
            new[] { " 秒 · 循环 ", " s · Loops ", " 秒・ループ " },
            new[] { " 次", " times", " 回" },
            new[] { "本局 A/B 区间未设置", "Set A and B for this run", "このプレイの A/B は未設定" },
            new[] { "● A–B 循环中", "● A–B looping", "● A–B ループ中" },
            new[] { "开启 A–B 循环", "Start A–B loop", "A–B ループ開始" },
            new[] { "延迟 ", "Offset ", "オフセット " },
            new[] { "预览时长", "Preview span", "表示時間" },
            new[] { " 秒", " s", " 秒" },
            new[] { "预览", "Preview", "プレビュー" },
            new[] { "设置 A", "Set A", "A を設定" },
            new[] { "设置 B", "Set B", "B を設定" },
            new[] { "滚轮预览 · Shift 选 A · Ctrl 选 B", "Wheel: preview · Shift: A · Ctrl: B", "ホイール：移動・Shift：A・Ctrl：B" },
            new[] { "循环间倒计时", "Loop countdown", "ループ間カウント" },
            new[] { "截图自动隐藏：开", "Screenshot auto-hide: ON", "スクショ自動非表示：ON" },
            new[] { "截图自动隐藏：关", "Screenshot auto-hide: OFF", "スクショ自動非表示：OFF" },
            new[] { "开启后可调整倍速、选择区间和循环练习。", "Enable practice to change speed and loop a range.", "練習を有効にすると速度変更・区間ループが使えます。" },
            new[] { "进入歌曲后可设置 A / B 点。", "Enter a song to set A / B.", "楽曲に入ると A / B を設定できます。" },
            new[] { "正在读取当前谱面…", "Loading chart…", "譜面を読み込み中…" },
            new[] { "请设置 B > A 的循环区间。", "Set a loop with B after A.", "B が A より後になる区間を設定してください。" },
            new[] { "已预览 ", "Previewing ", "プレビュー " },
            new[] { "；点面板“确认跳转”定位。", "; use Confirm jump to seek.", "・「移動確定」でゲーム内も移動します。" },

            new[] { "练习控制", "Practice", "練習コントロール" },
            new[] { "显示预览", "Show chart", "譜面を表示" },
            new[] { "隐藏预览", "Hide chart", "譜面を隠す" },
            new[] { "返回控制", "Back", "戻る" },
            new[] { "按键绑定", "Key bindings", "キー設定" },
            new[] { "截图隐藏", "Hide UI", "非表示" },
            new[] { "收起", "Fold", "畳む" },
            new[] { "预览  ", "Preview  ", "プレビュー  " },
            new[] { "点击／滚轮选择预览位置", "Click / scroll to preview", "クリック／ホイールで位置を選択" },
            new[] { "F8 控制 · F9 练习开关 · F10 隐藏 / 恢复", "F8 Controls · F9 Practice · F10 Hide / show", "F8 操作・F9 練習切替・F10 非表示／表示" },
            new[] { "确认跳转", "Confirm jump", "移動確定" },
            new[] { "取消预览", "Cancel preview", "プレビュー解除" },
            new[] { "练习快捷键", "Key bindings", "キー設定" },
            new[] { "点击右侧“修改”，再按新组合。\n支持 Ctrl / Alt / Shift + 按键。\n先按修饰键，再按一个主键。\n松开整组后保存；Esc 取消。\n改键页面内暂停快捷键触发。", "Click Edit, then press a chord.\nCtrl / Alt / Shift are supported.\nHold modifiers, then one main key.\nRelease all to save; Esc cancels.\nShortcuts pause while editing.", "右の「変更」を押してキーを入力。\nCtrl / Alt / Shift との組合せに対応。\n修飾キーの後に主キーを一つ押します。\nすべて離すと保存・Esc で中止。\n設定中はショートカットが停止します。" },
            new[] { "请先暂停歌曲，再修改绑定。", "Pause the song before rebinding.", "キー変更は楽曲を一時停止してから。" },
            new[] { "恢复默认", "Reset keys", "キーを初期化" },
            new[] { "取消修改", "Cancel edit", "変更中止" },
            new[] { "功能", "Action", "機能" },
            new[] { "对应按键", "Binding", "割り当て" },
            new[] { "取消", "Cancel", "中止" },
            new[] { "修改", "Edit", "変更" },
            new[] { "必选", "Req.", "必須" },
            new[] { "清除", "Clear", "解除" },
            new[] { "返回后恢复快捷键 · F12 / PrintScreen 截图检测保持", "Shortcuts resume on return · F12 / PrintScreen detection stays active", "戻るとショートカット再開・F12 / PrintScreen 検出は常時有効" },
            new[] { "循环倒计时", "Loop countdown", "ループまで" },
            new[] { "倒计时已暂停", "Countdown paused", "カウント停止中" },
            new[] { "下一次循环还有", "Next loop in", "次のループまで" },
            new[] { "练习已开启", "Practice ON", "練習 ON" },
            new[] { "练习未启用", "Practice OFF", "練習 OFF" },
            new[] { "控制", "Controls", "操作" },
            new[] { "等待谱面与小节时序…", "Waiting for chart and bar timing…", "譜面・小節情報を待機中…" },
            new[] { "谱面投影缓存失败：", "Chart preview cache failed: ", "譜面プレビューのキャッシュ失敗：" },
            new[] { "未绑定", "Unbound", "未割当" },
            new[] { "控制面板", "Control panel", "操作パネル" },
            new[] { "练习开关", "Toggle practice", "練習切替" },
            new[] { "隐藏 / 恢复界面", "Hide / show UI", "画面を非表示／表示" },
            new[] { "暂停 / 继续练习", "Pause / resume", "練習の停止／再開" },
            new[] { "确认预览跳转", "Confirm preview jump", "プレビュー位置へ移動" },
            new[] { "预览位置设为 A", "Set A to preview", "プレビューを A に" },
            new[] { "预览位置设为 B", "Set B to preview", "プレビューを B に" },
            new[] { "A/B 循环开关", "Toggle A/B loop", "A/B ループ切替" },
            new[] { "隐藏 / 显示预览", "Hide / show chart", "譜面を非表示／表示" },
            new[] { "前三项需保留绑定；其余可留空。", "First three are required; the rest are optional.", "上の三項目は必須・ほかは未割当でも可。" },
            new[] { "等待按键…", "Press a key…", "キー入力待ち…" },
            new[] { " 控制 · ", " Controls · ", " 操作・" },
            new[] { " 练习开关 · ", " Practice · ", " 練習切替・" },
            new[] { " 隐藏 / 恢复", " Hide / show", " 非表示／表示" },
            new[] { "请先暂停歌曲，再修改按键。", "Pause the song before rebinding.", "キー変更は楽曲を一時停止してから。" },
            new[] { "先按修饰键，再按一个主键；松开整组后保存。", "Hold modifiers, press one key; release to save.", "修飾キー→主キー。すべて離すと保存。" },
            new[] { "保存失败，原绑定已保留。", "Could not save; previous binding kept.", "保存できませんでした。以前の設定を維持します。" },
            new[] { "已恢复默认 F8 / F9 / F10。", "Default F8 / F9 / F10 restored.", "初期設定 F8 / F9 / F10 に戻しました。" },
            new[] { "已保存：", "Saved: ", "保存：" },
            new[] { "失去焦点，本次修改已取消。", "Focus lost; edit cancelled.", "フォーカスが外れたため変更を中止しました。" },
            new[] { "歌曲已继续，本次修改已取消。", "Song resumed; edit cancelled.", "楽曲が再開したため変更を中止しました。" },
            new[] { "已取消，原绑定保持。", "Cancelled; previous binding kept.", "中止しました。以前の設定を維持します。" },
            new[] { "一次只按一个主键；松键后重试。", "Use one main key at a time. Release and retry.", "主キーは一つだけ。離して再入力してください。" },
            new[] { "组合不可用；Esc、截图键和系统组合保留。", "Reserved chord: Esc, screenshot or system shortcut.", "Esc・スクショキー・システム操作は使用できません。" },
            new[] { "与“", "Conflicts with “", "「" },
            new[] { "”冲突；松键后重试。", "”; release and retry.", "」と重複しています。離して再入力してください。" },
            new[] { "组合已识别；松开全部按键保存。", "Chord detected; release all keys to save.", "組合せを認識しました。すべて離すと保存します。" },

            new[] { "游玩复盘", "Play review", "プレイ振り返り" },
            new[] { "游玩复盘  ·  ", "Play review · ", "振り返り · " },
            new[] { "延迟分析", "Timing", "早遅分析" },
            new[] { "推荐练习  ", "Practice  ", "練習候補  " },
            new[] { "偶发因素 / 记忆", "Outliers / memory", "一時的なミス／記憶" },
            new[] { "关闭", "Close", "閉じる" },
            new[] { "关闭 ", "Close ", "閉じる " },
            new[] { " 隐藏 / 恢复  ·  离开结算自动关闭", " Hide / show · Closes on leaving results", " 非表示／表示・リザルト終了時に閉じます" },
            new[] { "正在整理有效判定", "Reviewing judgements", "判定を整理中" },
            new[] { "本局未采集判定", "No judgements captured", "判定データなし" },
            new[] { "Late 占 ", "Late: ", "Late " },
            new[] { " 次早晚判定", " timed hits", " 件" },
            new[] { "有效早晚样本 ", "Timing samples: ", "有効な早遅判定 " },
            new[] { "有效覆盖 ", "Coverage ", "有効範囲 " },
            new[] { "%  ·  排除 ", "% · Excluded ", "%・除外 " },
            new[] { " 枚", " notes", " ノーツ" },
            new[] { "本曲暂无足够证据的薄弱配置", "Not enough evidence of a recurring weakness", "繰り返す弱点と判断できる証拠はまだありません" },
            new[] { "建议：继续正常游玩；优先留意反复出错的片段，偶尔一次失误可以先复打确认。", "Keep playing normally. Watch for recurring errors; retry isolated mistakes before treating them as a weakness.", "通常プレイを続け、繰り返すミスに注目しましょう。一度だけのミスは再プレイで確認してください。" },
            new[] { "上一段", "Prev", "前の区間" },
            new[] { "下一段", "Next", "次の区間" },
            new[] { "待练习配置", "Practice pattern", "練習候補" },
            new[] { "含 Flick 混合段", "Mixed Flick pattern", "Flick を含む複合" },
            new[] { "Flick 混合段", "Mixed Flick pattern", "Flick 複合" },
            new[] { "失误：", "Error: ", "ミス：" },
            new[] { "建议练习区间", "Suggested range", "推奨練習区間" },
            new[] { "短暂失误  ", "Error bursts: ", "一時的なミス " },
            new[] { " 个", " events", " 件" },
            new[] { "先复打，再确认原因", "Retry to check the cause", "再プレイで原因を確認" },
            new[] { "记忆已更新 · ", "Learned · ", "記憶を更新・" },
            new[] { " 类配置", " patterns", " 種の配置" },
            new[] { "本局未更新正常游玩记忆", "Memory not updated", "通常プレイの記憶は未更新" },
            new[] { "有些失误集中在短时间内，之后又恢复。先复打这些片段；如果同类配置反复出错，再重点练习。", "Some errors clustered briefly, then recovered. Retry those parts; prioritize patterns that fail repeatedly.", "短時間に集中し、その後回復したミスがあります。まず再プレイし、同じ配置で繰り返すなら重点的に練習しましょう。" },
            new[] { "本局没有发现明显的短暂失误串，先练推荐片段即可。", "No clear brief error bursts. Start with the suggested sections.", "明確な一時的ミスの連続はありません。おすすめ区間から練習しましょう。" },
            new[] { "判定不能区分走神、紧张或手误。后续同类配置打得更稳时，推荐优先级会下降。", "Judgements cannot distinguish distraction, tension or slips. Priority decreases as similar patterns improve in later plays.", "判定だけでは注意散漫・緊張・操作ミスは区別できません。今後、同種の配置が安定すると優先度は下がります。" },
            new[] { "延迟：有效覆盖不足", "Timing: low coverage", "早遅：有効範囲不足" },
            new[] { "有效覆盖 {0}；排除中断或缺失数据后，剩余片段不足以代表整曲。", "Coverage {0}; after excluding gaps and interruptions, too little remains to represent the song.", "有効範囲 {0}。中断・欠損を除くと曲全体を代表するには不足しています。", @"有效覆盖 ([-+−]?\d+(?:[.,]\d+)?%?)；排除中断或缺失数据后，剩余片段不足以代表整曲。" },
            new[] { "延迟：尚无有效判定", "Timing: no valid data", "早遅：有効な判定なし" },
            new[] { "采集原因：", "Capture reason: ", "取得状況：" },
            new[] { "有效采集 {0}/{1} 音符（{2}）；已排除 {3} 个未完整采集音符。", "Captured {0}/{1} notes ({2}); excluded {3} incomplete notes.", "取得 {0}/{1}ノーツ（{2}）。不完全な {3}ノーツを除外。", @"有效采集 ([-+−]?\d+(?:[.,]\d+)?%?)/([-+−]?\d+(?:[.,]\d+)?%?) 音符（([-+−]?\d+(?:[.,]\d+)?%?)）；已排除 ([-+−]?\d+(?:[.,]\d+)?%?) 个未完整采集音符。" },
            new[] { "本核心段有效判定：小 E {0} · Near {1} · Break {2}。", "Core judgements: Small Exact {0} · Near {1} · Break {2}.", "中心区間の判定：小 Exact {0}・Near {1}・Break {2}。", @"本核心段有效判定：小 E ([-+−]?\d+(?:[.,]\d+)?%?) · Near ([-+−]?\d+(?:[.,]\d+)?%?) · Break ([-+−]?\d+(?:[.,]\d+)?%?)。" },
            new[] { "全曲 Flick 按音符计：", "Song Flicks, counted per note: ", "全曲の Flick（ノーツ単位）：" },
            new[] { "有效样本 Flick 按音符计：", "Valid Flicks, counted per note: ", "有効な Flick（ノーツ単位）：" },
            new[] { "同类 {0} 段合计：小 E {1} · Near {2} · Break {3}；明显失误 {4} 段。", "Across {0} similar sections: Small Exact {1} · Near {2} · Break {3}; clear errors in {4} sections.", "同種 {0}区間の合計：小 Exact {1}・Near {2}・Break {3}。明確なミスは {4}区間。", @"同类 ([-+−]?\d+(?:[.,]\d+)?%?) 段合计：小 E ([-+−]?\d+(?:[.,]\d+)?%?) · Near ([-+−]?\d+(?:[.,]\d+)?%?) · Break ([-+−]?\d+(?:[.,]\d+)?%?)；明显失误 ([-+−]?\d+(?:[.,]\d+)?%?) 段。" },
            new[] { "多段复现，优先练习。", "Recurring across sections; prioritize this.", "複数区間で再現・優先して練習。" },
            new[] { "单段证据，暂不认定为稳定弱项。", "One section alone does not establish a recurring weakness.", "一つの区間だけでは恒常的な弱点とは判断できません。" },
            new[] { "目前仅轻微失误，暂不认定为稳定弱项。", "Only minor errors so far; not a confirmed weakness.", "今のところ軽微なミスのみ・弱点とは未確定。" },
            new[] { "历史 {0} 次，权重 {1}×。", "History: {0} plays, weight {1}×.", "履歴 {0}回・重み {1}×。", @"历史 ([-+−]?\d+(?:[.,]\d+)?%?) 次，权重 ([-+−]?\d+(?:[.,]\d+)?%?)×。" },
            new[] { "尚无历史对照。", "No previous comparison.", "過去の比較データなし。" },
            new[] { " 判定权重 0.35 / 1 / 2.2，短暂异常另行降权。", " Judgement weights 0.35 / 1 / 2.2; brief outliers are downweighted.", " 判定の重み 0.35 / 1 / 2.2。一時的な異常は重みを下げます。" },
            new[] { "核心段 {0}–{1} 秒，采集 {2}/{3} 个音符；建议区间含前后缓冲，缓冲音符不计入核心段。配置名描述组合，不等于该类型出错；长条取单音符最差判定，不等于官方持续判定总数。",
                "Core {0}–{1} s, {2}/{3} notes captured. The suggested range includes lead-in/out notes outside the core. Pattern labels do not identify the failed note type. Holds use the worst judgement per note, not total sustain ticks.",
                "中心区間 {0}–{1}秒、取得 {2}/{3}ノーツ。推奨区間は前後の余裕を含みます。配置名はミスの種類を示すものではありません。長押しはノーツ内の最悪判定を使用し、持続判定の合計とは異なります。",
                @"核心段 ([-+−]?\d+(?:[.,]\d+)?%?)–([-+−]?\d+(?:[.,]\d+)?%?) 秒，采集 ([-+−]?\d+(?:[.,]\d+)?%?)/([-+−]?\d+(?:[.,]\d+)?%?) 个音符；建议区间含前后缓冲，缓冲音符不计入核心段。配置名描述组合，不等于该类型出错；长条取单音符最差判定，不等于官方持续判定总数。" },
            new[] { "本局含练习／变速／跳转，仅供片段复盘，不用于延迟结论和正常游玩记忆。", "Practice, speed changes or seeking occurred. Section review only; excluded from timing conclusions and normal-play memory.", "練習・変速・移動を含むため区間の振り返りのみ。早遅の結論と通常プレイの記憶には使用しません。" },
            new[] { "部分判定未完整采集：仅供参考，本局不写入长期记忆。", "Incomplete capture: reference only; no long-term memory update.", "判定の取得が不完全なため参考表示のみ。長期記憶は更新しません。" },
            new[] { "未完整结算：仅供参考，本局不写入长期记忆。", "Run not completed: reference only; no long-term memory update.", "未完走のため参考表示のみ。長期記憶は更新しません。" },
            new[] { "本局没有足够的重复失误证据；继续正常游玩积累对照。", "Not enough repeated errors yet. Keep playing to build comparisons.", "繰り返すミスの証拠が不足しています。通常プレイで比較を増やしましょう。" },
            new[] { "先练多次复现的配置；孤立失误已降权，后续同类表现会提高或降低优先级。", "Prioritize recurring patterns. Isolated mistakes weigh less; future performance adjusts priority.", "繰り返す配置を優先します。単発ミスの重みは低く、今後の成績で優先度が変わります。" },
            new[] { " 已排除未完整采集音符，配置记忆仅采用完整段。", " Incomplete notes excluded; memory uses complete sections only.", " 不完全なノーツは除外・記憶には完全な区間だけを使用。" },
            new[] { "有效覆盖 {0}，不足 85%，本局不更新配置记忆", "Coverage {0}, below 85%; pattern memory not updated", "有効範囲 {0}、85% 未満のため配置記憶は未更新", @"有效覆盖 ([-+−]?\d+(?:[.,]\d+)?%?)，不足 85%，本局不更新配置记忆" },
            new[] { "已排除中断附近 {0} 个判定", "Excluded {0} judgements near interruptions", "中断付近の {0}判定を除外", @"已排除中断附近 ([-+−]?\d+(?:[.,]\d+)?%?) 个判定" },
            new[] { "高密度", "Dense", "高密度" },
            new[] { "中密度", "Mid", "中密度" },
            new[] { "低密度", "Sparse", "低密度" },
            new[] { "空轨移动", "Field movement", "空域移動" },
            new[] { "滑键组合", "Flick mix", "フリック複合" },
            new[] { "侧轨组合", "Side mix", "サイド複合" },
            new[] { "长键衔接", "Hold transitions", "長押し接続" },
            new[] { "多押组合", "Chord mix", "同時押し複合" },
            new[] { "同轨连打", "Jacks", "同レーン連打" },
            new[] { "交互连打", "Alternating taps", "交互連打" },
            new[] { "跨轨移动", "Lane movement", "レーン間移動" },
            new[] { "顺序短键", "Tap sequence", "単押し連続" },
            new[] { "小 E {0} / Near {1} / Break {2}", "Small Exact {0} / Near {1} / Break {2}", "小 Exact {0} / Near {1} / Break {2}", @"小 E ([-+−]?\d+(?:[.,]\d+)?%?) / Near ([-+−]?\d+(?:[.,]\d+)?%?) / Break ([-+−]?\d+(?:[.,]\d+)?%?)" },
            new[] { "小E {0}", "s.Exact {0}", "小 Exact {0}", @"小E ([-+−]?\d+(?:[.,]\d+)?%?)" },
            new[] { "练法：", "Drill: ", "練習：" },
            new[] { "本段判定：", "Section: ", "区間判定：" },
            new[] { "无明显失误", "No clear errors", "明確なミスなし" },
            new[] { "其中，", "By type: ", "内訳：" },
            new[] { "建议：放慢确认滑动方向，再接回地键。", "Slow down to confirm Flick direction, then add keyboard notes.", "減速してフリック方向を確認し、地上ノーツを加えましょう。" },
            new[] { "建议：分开练按下和松开，再接回整段。", "Practice pressing and releasing separately, then reconnect the section.", "押す・離す動作を分けて練習し、区間をつなげましょう。" },
            new[] { "建议：跟准天键移动，再加入地键。", "Follow Field movement first, then add keyboard notes.", "まず空域の動きを追い、地上ノーツを加えましょう。" },
            new[] { "建议：以 0.75× 练准落点，稳定后再恢复原速。", "Practice accurate landings at 0.75×, then return to full speed.", "0.75× で位置を安定させてから元の速度へ戻しましょう。" },
            new[] { "建议：放慢拆清节奏，稳定后逐步提速。", "Slow down to separate the rhythm, then gradually speed up.", "減速してリズムを分解し、安定したら徐々に速度を上げましょう。" },
            new[] { "建议：原速找准节奏，反复出错再慢练。", "Find the rhythm at full speed; slow down if errors recur.", "原速でリズムを確認し、繰り返し失敗する場合は減速しましょう。" },
            new[] { "本段分类型：Flick {0}；Tap {1}；Hold {2}；Field {3}。", "By type: Flick {0}; Tap {1}; Hold {2}; Field {3}.", "種類別：Flick {0}・Tap {1}・Hold {2}・Field {3}。", @"本段分类型：Flick ([^。；\n]{1,180}?)；Tap ([^。；\n]{1,180}?)；Hold ([^。；\n]{1,180}?)；Field ([^。；\n]{1,180}?)。" },
            new[] { "短暂异常候选 {0}/{1}（{2}）；前后恢复的孤立／短串失误按 0.35／0.60 降权。可能与操作、识谱、遮挡、疲劳或注意力波动有关，不能从判定证明走神。",
                "Possible brief outliers: {0}/{1} ({2}). Isolated/short bursts with recovery weigh 0.35/0.60. Causes may include reading, occlusion, fatigue or execution; distraction cannot be proven from judgements.",
                "一時的な異常候補 {0}/{1}（{2}）。回復を伴う単発／短い連続ミスは重み 0.35／0.60。認識・遮蔽・疲労・操作などが考えられますが、判定だけで注意散漫とは断定できません。",
                @"短暂异常候选 ([-+−]?\d+(?:[.,]\d+)?%?)/([-+−]?\d+(?:[.,]\d+)?%?)（([-+−]?\d+(?:[.,]\d+)?%?)）；前后恢复的孤立／短串失误按 0\.35／0\.60 降权。可能与操作、识谱、遮挡、疲劳或注意力波动有关，不能从判定证明走神。" },
            new[] { "延迟：本局不作估计", "Timing: excluded run", "早遅：今回の推定なし" },
            new[] { "包含练习、变速、循环或跳转", "Practice, speed change, loop or seek used", "練習・変速・ループ・移動を含む" },
            new[] { "判定采集不完整", "Incomplete judgement capture", "判定取得が不完全" },
            new[] { "尚未完整结算", "Run not yet completed", "まだ完走していません" },
            new[] { "延迟：稳定样本不足", "Timing: few stable hits", "早遅：安定サンプル不足" },
            new[] { "去除异常后仅 {0} 个有效判定。", "Only {0} valid judgements after exclusions.", "異常を除いた有効判定は {0}件のみ。", @"去除异常后仅 ([-+−]?\d+(?:[.,]\d+)?%?) 个有效判定。" },
            new[] { "偏晚", "late", "遅め" },
            new[] { "偏早", "early", "早め" },
            new[] { "有符号偏移", "Signed offset", "符号付きのずれ" },
            new[] { "延迟：覆盖不足", "Timing: low coverage", "早遅：範囲不足" },
            new[] { "延迟：随进度变化", "Timing: changing over time", "早遅：曲中で変化" },
            new[] { "延迟：未见稳定偏移", "Timing: no stable offset", "早遅：安定したずれなし" },
            new[] { "延迟：稳定{0}", "Timing: consistently {0}", "早遅：一貫して{0}", "延迟：稳定(偏早|偏晚|早|晚)" },
            new[] { "延迟：方向待确认", "Timing: direction uncertain", "早遅：方向未確定" },
            new[] { "中位数 {0} ms，离散 {1} ms；{2} 次，覆盖 {3}/4 时段、{4} 类配置。", "Median {0} ms, spread {1} ms; {2} hits across {3}/4 time windows and {4} pattern families.", "中央値 {0} ms・ばらつき {1} ms。{2}件、{3}/4 時間帯、{4}種の配置。", @"中位数 ([-+−]?\d+(?:[.,]\d+)?%?) ms，离散 ([-+−]?\d+(?:[.,]\d+)?%?) ms；([-+−]?\d+(?:[.,]\d+)?%?) 次，覆盖 ([-+−]?\d+(?:[.,]\d+)?%?)/4 时段、([-+−]?\d+(?:[.,]\d+)?%?) 类配置。" },
            new[] { "前后变化 {0} ms，可能是熟练度／疲劳／音画漂移，单局无法区分。",
                "Change over time: {0} ms. Familiarity, fatigue or audiovisual drift may contribute; one play cannot distinguish them.",
                "前後の変化 {0} ms。慣れ・疲労・音画のずれなど、単一プレイでは区別できません。",
                @"前后变化 ([-+−]?\d+(?:[.,]\d+)?%?) ms，可能是熟练度／疲劳／音画漂移，单局无法区分。" },
            new[] { "稳定偏移也可能来自个人按键习惯，不能据此断定设备延迟。",
                "A stable offset may reflect personal timing habits, not necessarily device latency.",
                "安定したずれも個人の押し方の癖かもしれず、機器の遅延とは断定できません。" },
            new[] { " 不自动修改设置。", " Settings are never changed automatically.", " 設定を自動変更することはありません。" },
            new[] { "晚", "late", "遅め" },
            new[] { "早", "early", "早め" },
            new[] { "早晚倾向：样本不足", "Timing: too few samples", "早遅：サンプル不足" },
            new[] { "早晚倾向：持续偏{0}", "Timing: consistently {0}", "早遅：一貫して{0}", "早晚倾向：持续偏(偏早|偏晚|早|晚)" },
            new[] { "早晚倾向：略偏{0}", "Timing: slightly {0}", "早遅：やや{0}", "早晚倾向：略偏(偏早|偏晚|早|晚)" },
            new[] { "早晚倾向：大致均衡", "Timing: roughly balanced", "早遅：おおむね均衡" },
            new[] { "当前只有 {0} 个精确时差值，不能换算毫秒或建议偏移数值。", "Only {0} precise time differences are available; no millisecond estimate or offset value can be recommended.", "正確な時差は {0}件のみ。ミリ秒換算や設定値の提案はできません。", @"当前只有 ([-+−]?\d+(?:[.,]\d+)?%?) 个精确时差值，不能换算毫秒或建议偏移数值。" },
            new[] { "已记录 {0} 次早晚判定，样本较少，暂不作整体判断。", "{0} Early/Late judgements recorded; too few for an overall conclusion.", "早遅判定は {0}件。全体を判断するにはまだ少数です。", @"已记录 ([-+−]?\d+(?:[.,]\d+)?%?) 次早晚判定，样本较少，暂不作整体判断。" },
            new[] { "早晚判定中 Late 占 {0}（Early {1} / Late {2}）。", "Late accounts for {0} of timed hits (Early {1} / Late {2}).", "早遅判定の Late 割合は {0}（Early {1} / Late {2}）。", @"早晚判定中 Late 占 ([-+−]?\d+(?:[.,]\d+)?%?)（Early ([-+−]?\d+(?:[.,]\d+)?%?) / Late ([-+−]?\d+(?:[.,]\d+)?%?)）。" },
            new[] { "{0} 个有效时段都偏{1}，倾向比较持续。", "All {0} valid time windows lean {1}; the tendency is consistent.", "有効な {0}時間帯すべてが{1}で、傾向が続いています。", @"([-+−]?\d+(?:[.,]\d+)?%?) 个有效时段都偏(偏早|偏晚|早|晚)，倾向比较持续。" },
            new[] { "整体偏{0}；{1} 个有效时段中 {2} 个同向，部分段落的倾向不同。", "Overall {0}; {2}/{1} valid time windows agree, while some sections differ.", "全体は{0}。有効 {1}時間帯のうち {2}が同方向で、一部は異なります。", @"整体偏(偏早|偏晚|早|晚)；([-+−]?\d+(?:[.,]\d+)?%?) 个有效时段中 ([-+−]?\d+(?:[.,]\d+)?%?) 个同向，部分段落的倾向不同。" },
            new[] { "整体较为接近，部分段落仍可能有不同的早晚倾向。", "Overall fairly balanced; individual sections may still lean differently.", "全体は比較的均衡していますが、区間ごとに傾向が異なる場合があります。" },
            new[] { "样本集中在少数段落，还不能代表整首。", "Samples cluster in few sections and cannot represent the whole song yet.", "サンプルが一部区間に偏り、まだ曲全体を代表できません。" },
            new[] { "建议：再对照几首熟悉的曲子；若持续同向，再检查偏移设置。", "Compare a few familiar songs; check offset settings if the direction persists.", "慣れた曲を数曲比較し、同じ傾向が続くならオフセット設定を確認しましょう。" },
            new[] { "建议：先练推荐片段，节奏稳定后再看早晚倾向。", "Practice the suggested sections, then reassess timing once the rhythm is stable.", "推奨区間を練習し、リズムが安定してから早遅を再確認しましょう。" },
            new[] { "早晚等级不能换算毫秒，也不能单凭一局确定设备延迟。", "Early/Late grades cannot be converted to milliseconds or establish device latency from one play.", "早遅の等級はミリ秒に換算できず、1 プレイだけで機器遅延も確定できません。" },

            new[] { "天键折返", "Field reversal", "空域折り返し" },
            new[] { "天键移动", "Field movement", "空域移動" },
            new[] { "天键回转段", "Field turn", "空域の反転区間" },
            new[] { "天键移动段", "Field motion", "空域の移動区間" },
            new[] { "天键：左→右", "Field: left→right", "空域：左→右" },
            new[] { "天键：右→左", "Field: right→left", "空域：右→左" },
            new[] { "先练回转前后的连接，跟到转向处再反向；不要提前甩开。", "Practice around the turn. Follow to the turning point before reversing; do not flick away early.", "反転前後を練習し、折り返し地点まで追ってから反転します。早く離れないように。" },
            new[] { "先按这根天键的方向走完整条，再加周围地键。", "Follow the whole Field in its direction first, then add nearby keyboard notes.", "空域を方向どおり最後まで追い、その後に周囲の地上ノーツを加えましょう。" },
            new[] { "跟到转向处再反向。", "Follow to the turn before reversing.", "折り返し地点まで追ってから反転。" },
            new[] { "按图示方向走完整条。", "Follow the full path shown.", "表示の方向どおり最後まで追う。" },
            new[] { "天地叠键", "Mouse + keyboard", "マウス＋キーボード" },
            new[] { "天键保持中的地键", "Floor during Field", "空域を追っている間の地上ノーツ" },
            new[] { "天地同时落点", "Mouse + keyboard hit", "マウスとキーボードの同時打点" },
            new[] { "先走完整条天键，再按原间隔加入", "Follow the entire Field, then add floor lane ", "空域を最後まで追ってから、元の間隔で " },
            new[] { "地键；地键落下时天键仍要跟住。", " at the original intervals; keep tracking the Field.", " の地上ノーツを加え、空域も追い続けます。" },
            new[] { "先稳住", "Stabilize floor lane ", "まず " },
            new[] { "地键，再把同拍天键合进去；重点对齐这一拍。", " first, then align the Field on the same beat.", " の地上ノーツを安定させ、同拍の空域を合わせます。" },
            new[] { "跟住天键，再加入", "Track the Field, then add floor lane ", "空域を追いながら " },
            new[] { "地键。", ".", " の地上ノーツを加えます。" },
            new[] { "先稳", "Stabilize ", "まず " },
            new[] { "，再合入同拍天键。", ", then add the simultaneous Field.", " を安定させ、同拍の空域を加えます。" },
            new[] { "＋天键", " + mouse notes", "＋マウスノーツ" },
            new[] { "长短键交错", "Hold transitions", "長押しの接続" },
            new[] { "长条整段", "Whole hold", "長押し全体" },
            new[] { "保持", " held", " 保持" },
            new[] { "先让", "Sustain lane ", "まず " },
            new[] { "轨长条保持完整，再加入", " for the full hold, then add ", " レーンの長押しを維持してから " },
            new[] { "；核对长条起落，不只练开头。", "; check both press and release, not just the start.", " を加えます。開始だけでなく終端も確認。" },
            new[] { "单练", "Practice ", "単独で練習：" },
            new[] { "轨长条的完整起落，再按原间隔接前后键。", " through the full press/release, then reconnect surrounding notes at the original spacing.", " レーンの押し始めから離すまでを練習し、元の間隔で前後をつなげます。" },
            new[] { "轨，再接", ", then add ", " レーン、その後 " },
            new[] { "前后键", "surrounding notes", "前後のノーツ" },
            new[] { "长键夹短键", "Taps inside holds", "長押し中の単押し" },
            new[] { "长条保持中的短键", "Tap during a hold", "長押し中の単押し位置" },
            new[] { "先保持", "Hold ", "まず保持：" },
            new[] { "，单练插入的", " and isolate the inserted ", "、挿入される " },
            new[] { "；短键打完后长条仍要保持。", "; keep holding after the tap.", " を単独練習。単押しの後も長押しを維持。" },
            new[] { "，再单练插入的", ", then isolate the inserted ", "、次に挿入される " },
            new[] { "保持＋", " held + ", " 保持＋" },
            new[] { "折返", "Reversal", "折り返し" },
            new[] { "折返转向点", "Turning point", "折り返し地点" },
            new[] { "回折首键", "First return", "反転後の最初のノーツ" },
            new[] { "回折段", "Return section", "戻りの区間" },
            new[] { "折返入口", "Reversal entry", "折り返しへの入り" },
            new[] { "0.60×先练", "At 0.60×, practice ", "0.60× でまず " },
            new[] { "，再从", ", then enter from ", " を練習し、" },
            new[] { "接入；转向前后保持间隔。", "; keep the spacing around the turn.", " からつなぎます。反転前後の間隔を維持。" },
            new[] { "先练", "Practice ", "まず練習：" },
            new[] { "，再接", ", then connect ", "、次につなぐ：" },
            new[] { "内外滚楼梯", "In/out staircase", "内外向き階段" },
            new[] { "外滚楼梯", "Outward staircase", "外向き階段" },
            new[] { "内滚楼梯", "Inward staircase", "内向き階段" },
            new[] { "快速楼梯", "Fast staircase", "高速階段" },
            new[] { "外滚末键", "Last outward note", "外向きの最後のノーツ" },
            new[] { "内滚收束点", "Inward landing", "内向きの着地点" },
            new[] { "楼梯衔接点", "Staircase transition", "階段の接続点" },
            new[] { "0.60×拆练", "At 0.60×, isolate ", "0.60× で分解：" },
            new[] { "，逐键打清；再接完整楼梯，不把相邻键压成同押。", ", hitting each note distinctly; reconnect the staircase without turning adjacent notes into chords.", "。各ノーツを明確に打ち、隣接キーを同時押しにせず階段につなげます。" },
            new[] { "拆练", "Isolate ", "分解練習：" },
            new[] { "，再接楼梯。", ", then reconnect the staircase.", "、その後に階段へ接続。" },
            new[] { "连打入口", "Jack entry", "連打の入り" },
            new[] { "连打末键", "Last jack", "連打の終わり" },
            new[] { "连打中段", "Mid-jack", "連打の途中" },
            new[] { "，每次抬起后再按；先稳住等间隔，再接前后段。", ", releasing between hits; stabilize even spacing before reconnecting surrounding notes.", "。毎回離してから押し、等間隔を安定させて前後につなげます。" },
            new[] { "，抬起后再按。", ", releasing before each new hit.", "。毎回離してから押します。" },
            new[] { "双轨交互", "Two-lane trill", "2 レーン交互" },
            new[] { "交替落点", "Alternating hit", "交互の着地点" },
            new[] { "，让两轨轮流落下；不要把交替压成同拍。", ", alternating the two lanes; do not compress them into simultaneous hits.", "。2 レーンを交互に打ち、同時押しにしないように。" },
            new[] { "按", "Alternate ", "交互に " },
            new[] { "轮流落下。", " between lanes.", " を打ちます。" },
            new[] { "跨轨跳跃", "Lane jump", "レーン飛び" },
            new[] { "跨轨后首键", "After the jump", "飛んだ後の最初のノーツ" },
            new[] { "先单练", "Isolate ", "まず単独練習：" },
            new[] { "的跳跃落点，再接下一键；先找准轨道再提速。", ", then add the next note; find the lane before increasing speed.", " の着地点。その後、次のノーツへ。位置を確認してから加速。" },
            new[] { "，再接下一键。", ", then add the next note.", "、その後に次のノーツを追加。" },
            new[] { "多押衔接", "Chord transitions", "同時押し接続" },
            new[] { "同押中的落点", "Chord hit", "同時押し内の着地点" },
            new[] { "先把", "Align ", "まず " },
            new[] { "合齐，再接前后单键；重点确认失误的那一轨没有少按。", " first, then add surrounding single notes; check the failed lane is not omitted.", " をそろえてから前後の単押しへ。ミスしたレーンの押し漏れを確認。" },
            new[] { "先合齐", "Align ", "まずそろえる：" },
            new[] { "，再接单键。", ", then add single notes.", "、その後に単押しを追加。" },
            new[] { "侧键衔接", "Side transitions", "サイド接続" },
            new[] { "转入侧轨的落点", "Side entry", "サイドへ移る着地点" },
            new[] { "侧轨落点", "Side hit", "サイドの着地点" },
            new[] { "先按", "Use ", "まず " },
            new[] { "拆清地侧转换，再接回后段；确认侧键方向。", " to isolate floor/side transitions, then reconnect; confirm side direction.", " で地上とサイドの切替を分解し、方向を確認してつなげます。" },
            new[] { "的地侧转换。", " for floor/side transitions.", " の地上・サイド切替。" },
            new[] { "顺序衔接", "Note transitions", "ノーツ接続" },
            new[] { "顺序落点", "Sequence hit", "連続配置の着地点" },
            new[] { "单练失误前后两次衔接，再按原间隔接回整段。", " to isolate the two transitions around the error, then reconnect at the original intervals.", " でミスの前後の接続を分けて練習し、元の間隔でつなげます。" },
            new[] { "的衔接。", " transitions.", " の接続。" },
            new[] { "间隔缩短后的首键", "After shorter gap", "間隔が短くなった直後" },
            new[] { "间隔拉长后的首键", "After longer gap", "間隔が長くなった直後" },
            new[] { "节奏加速", "Rhythm speeds up", "リズム加速" },
            new[] { "节奏停顿", "Rhythm gap", "リズムの間" },
            new[] { "，末两键间隔", "; the last gap gets ", "・最後の間隔が " },
            new[] { "缩短", "shorter", "短くなる" },
            new[] { "拉长", "longer", "長くなる" },
            new[] { "；先拍清这次节奏变化，再接整段。", ". Clap the changed rhythm before reconnecting the section.", "。変化を手拍子で確認してから区間につなげます。" },
            new[] { "练", "Practice ", "練習：" },

            new[] { "长条段判定失误", "Hold sustain error", "長押し区間内の判定ミス" },
            new[] { "天键段判定失误", "Field sustain error", "空域区間内の判定ミス" },
            new[] { "本段落点", "Hit in this section", "この区間の着地点" },
            new[] { "L侧键", "L side", "L サイド" },
            new[] { "R侧键", "R side", "R サイド" },
            new[] { "天键", "Mouse notes", "マウスノーツ" },
            new[] { "轨", " lane", " レーン" },
            new[] { "天", "Field", "空域" },
            new[] { "本局采集被中断", "Capture interrupted", "判定取得が中断されました" },
            new[] { "谱面已替换，停止读取旧局判定", "Chart replaced; stopped reading the old run", "譜面が切り替わったため旧プレイの取得を停止" },
            new[] { "谱面数量超过分析上限", "Chart exceeds analysis limit", "譜面が分析上限を超えています" },
            new[] { "判定数组尚未就绪", "Judgement array not ready", "判定配列の準備待ち" },
            new[] { "判定数组范围不正确", "Invalid judgement array range", "判定配列の範囲が不正" },
            new[] { "谱面关联数据尚未就绪", "Chart links not ready", "譜面の関連データの準備待ち" },
            new[] { "音符判定切片与本局数组不匹配", "Note judgement slice does not match this run", "ノーツの判定範囲が今回の配列と不一致" },
            new[] { "判定编号或时间与本局数组不一致", "Judgement ID or time does not match this run", "判定番号または時刻が今回の配列と不一致" },
            new[] { "判定数组已读取，但没有匹配到谱面音符", "Judgements read, but no matching chart notes", "判定は読み込みましたが対応するノーツがありません" },
            new[] { "判定数组已被另一局替换", "Judgement array replaced by another run", "判定配列が別プレイに置き換わりました" },
            new[] { "已排除 {0} 个未完整采集音符（缺 {1} 条判定记录）；配置记忆只采用完整采集段", "Excluded {0} incomplete notes ({1} missing records); memory uses complete sections only", "不完全な {0}ノーツ（判定 {1}件欠損）を除外・記憶は完全な区間のみ使用", @"已排除 ([-+−]?\d+(?:[.,]\d+)?%?) 个未完整采集音符（缺 ([-+−]?\d+(?:[.,]\d+)?%?) 条判定记录）；配置记忆只采用完整采集段" },
            new[] { "谱面未完成载入或提前退出，按已采集判定展示，不学习缺失数据", "Chart loading incomplete or early exit; showing captured data without learning missing data", "読み込み未完了または途中終了。取得済み判定のみ表示し、欠損データは学習しません" },
            new[] { "进入歌曲后可开启练习模式", "Enter a song to enable practice", "楽曲に入ると練習を有効にできます" },
            new[] { "练习中 · 本局成绩不保存", "Practicing · Scores will not be saved", "練習中・今回のスコアは保存されません" },
            new[] { " 开启练习 · ", " Enable practice · ", " 練習開始・" },
            new[] { " 收起面板", " Fold panel", " パネルを畳む" },
            new[] { "正在等待音乐与谱面载入…", "Waiting for audio and chart…", "音声と譜面の読み込み待ち…" },
            new[] { "练习控制异常，已暂停操作；请查看模组日志", "Practice control error; operations paused. See mod log.", "練習制御エラーで操作を停止しました。ログを確認してください。" },
            new[] { "进入歌曲后可手动开启练习", "Enter a song, then enable practice manually", "楽曲に入ってから手動で練習を開始" },
            new[] { "成绩保护未就绪，练习模式暂不可用", "Score protection not ready; practice unavailable", "スコア保護の準備ができていないため練習できません" },
            new[] { "已关闭练习 · 本局仍不保存成绩", "Practice off · Scores still excluded for this run", "練習 OFF・今回のスコアは引き続き保存対象外" },
            new[] { "正常游玩 · ", "Normal play · ", "通常プレイ・" },
            new[] { " 开启练习", " Enable practice", " 練習開始" },
            new[] { "正在跳转至 ", "Seeking to ", "移動中：" },
            new[] { " 秒…", " s…", " 秒…" },
            new[] { "正在同步音乐与谱面…", "Synchronizing audio and chart…", "音声と譜面を同期中…" },
            new[] { "跳转失败，播放已暂停；重新开启练习后可再次确认，或退出本局。", "Seek failed; playback paused. Re-enable practice to retry, or leave this run.", "移動に失敗し停止しました。練習を再度 ON にして再試行するか、今回のプレイを終了してください。" },
            new[] { "游戏暂停中；点游戏菜单“再開”后继续练习。", "Game paused; use the game's Resume button to continue.", "ゲーム一時停止中・公式メニューの「再開」で続けます。" },
            new[] { "本局区间已清除 · 倍速已记忆，请手动开启", "Range cleared · Speed kept; enable practice manually", "区間を消去・速度は保持。練習は手動で開始してください" },
            new[] { "；长期记忆写入失败，本次只在内存中更新。", "; memory save failed, changes kept in memory for this session only.", "・保存失敗。今回の変更はメモリ上のみ保持。" },
            new[] { "本次记忆保存失败：", "Memory save failed: ", "記憶の保存失敗：" },
            new[] { "结算分析不可用：", "Review unavailable: ", "振り返りを利用できません：" },
            new[] { "设置", "Settings", "設定" },
            new[] { "语言", "Language", "言語" },
            new[] { "点击“修改”，按下新组合。\n支持 Ctrl / Alt / Shift。\n松开整组保存；Esc 取消。\n设置页内暂停快捷键。", "Edit a row, then press a chord.\nCtrl / Alt / Shift supported.\nRelease all to save; Esc cancels.\nShortcuts pause in Settings.", "「変更」→新しい組合せを入力。\nCtrl / Alt / Shift に対応。\nすべて離して保存・Esc で中止。\n設定中はショートカット停止。" },
            new[] { "早晚倾向：本局偏{0}", "Timing: overall {0}", "早遅：全体は{0}", @"早晚倾向：本局偏(早|晚)" },
            new[] { "早晚倾向：局部偏{0}", "Timing: locally {0}", "早遅：一部は{0}", @"早晚倾向：局部偏(早|晚)" },
            new[] { "与“{0}”冲突；松键后重试。", "Conflicts with “{0}”. Release and retry.", "「{0}」と重複。離して再入力してください。", @"与“([^”]{1,60})”冲突；松键后重试。" },
            new[] { "先保持{0}，单练插入的{1}；短键打完后长条仍要保持。", "Hold {0} and isolate the inserted {1}; keep holding after the tap.", "{0}を保持し、挿入される {1}を練習。単押し後も長押しを維持。", @"先保持([^，]{1,40})，单练插入的([^；]{1,40})；短键打完后长条仍要保持。" },
            new[] { "先练{0}，再接{1}。", "Practice {0}, then connect {1}.", "まず {0}を練習し、次に{1}へ接続。", @"先练([^，]{1,100})，再接([^。]{1,100})。" },
            new[] { "单练{0}轨长条的完整起落，再按原间隔接前后键。", "Practice the full hold on lane {0}, including release, then reconnect surrounding notes.", "{0}レーンの長押しの開始と終端を練習し、前後を元の間隔でつなげます。", @"单练([^轨]{1,40})轨长条的完整起落，再按原间隔接前后键。" },
            new[] { "先按{0}单练失误前后两次衔接，再按原间隔接回整段。", "Isolate {0} around the error, then reconnect at the original intervals.", "{0}でミス前後の接続を分けて練習し、元の間隔で区間につなげます。", @"先按([^单]{1,100})单练失误前后两次衔接，再按原间隔接回整段。" },
            new[] { "下一键", "the next note", "次のノーツ" },
            new[] { "{0}轨", "lane {0}", "{0}レーン", @"(\d+(?:–\d+)?)轨" },
            new[] { "保持{0}轨，再接{1}。", "Hold lane {0}, then add {1}.", "{0}レーンを保持し、次に{1}を加えます。", @"保持([^轨]{1,40})轨，再接([^。]{1,100})。" },
            new[] { "先让{0}轨长条保持完整，再加入{1}；核对长条起落，不只练开头。", "Sustain the full hold on lane {0}, then add {1}. Check both the press and release.", "{0}レーンの長押しを最後まで保ち、{1}を加えます。押し始めと終端を確認。", @"先让([^轨]{1,40})轨长条保持完整，再加入([^；]{1,100})；核对长条起落，不只练开头。" },
            new[] { "保持{0}，再单练插入的{1}。", "Hold {0}, then isolate the inserted {1}.", "{0}を保持し、挿入される {1}を個別に練習。", @"保持([^，]{1,40})，再单练插入的([^。]{1,40})。" },
            new[] { "0.60×先练{0}，再从{1}接入；转向前后保持间隔。", "At 0.60×, practice {0}, then connect from {1}. Keep even spacing around the turn.", "0.60× で {0}を練習し、{1}から接続。反転前後の間隔を保ちます。", @"0\.60×先练([^，]{1,100})，再从([^接]{1,100})接入；转向前后保持间隔。" },
            new[] { "0.60×拆练{0}，逐键打清；再接完整楼梯，不把相邻键压成同押。", "At 0.60×, isolate {0}. Hit each note separately, then reconnect the staircase without merging notes into chords.", "0.60× で {0}を分解練習。各ノーツを別々に打ち、同時押しにせず階段へ接続。", @"0\.60×拆练([^，]{1,100})，逐键打清；再接完整楼梯，不把相邻键压成同押。" },
            new[] { "单练{0}，每次抬起后再按；先稳住等间隔，再接前后段。", "Practice {0}, releasing between hits. Stabilize even spacing, then reconnect the surrounding notes.", "{0}を毎回離してから押します。等間隔を安定させ、前後をつなげましょう。", @"单练([^，]{1,100})，每次抬起后再按；先稳住等间隔，再接前后段。" },
            new[] { "单练{0}，让两轨轮流落下；不要把交替压成同拍。", "Practice {0}, alternating between lanes. Keep the hits separate instead of pressing both at once.", "{0}を2レーン交互に打ちます。同時押しにせず、一打ずつ分けましょう。", @"单练([^，]{1,100})，让两轨轮流落下；不要把交替压成同拍。" },
            new[] { "先单练{0}的跳跃落点，再接下一键；先找准轨道再提速。", "Isolate the landing in {0}, then add the next note. Find the lane before speeding up.", "{0}の着地点を個別練習し、次のノーツへ。レーンを確認してから速度を上げます。", @"先单练([^的]{1,100})的跳跃落点，再接下一键；先找准轨道再提速。" },
            new[] { "先按{0}拆清地侧转换，再接回后段；确认侧键方向。", "Isolate the floor/side transition in {0}, then reconnect. Check the side direction.", "{0}の地上・サイド切替を分解し、後半へ接続。サイドの方向を確認。", @"先按([^拆]{1,100})拆清地侧转换，再接回后段；确认侧键方向。" },
            new[] { "先把{0}合齐，再接前后单键；重点确认失误的那一轨没有少按。", "Align {0}, then add surrounding single notes. Check that the missed lane is included.", "{0}をそろえてから前後の単押しへ。ミスしたレーンの押し漏れを確認。", @"先把([^合]{1,100})合齐，再接前后单键；重点确认失误的那一轨没有少按。" },
            new[] { "单练{0}，末两键间隔缩短；先拍清这次节奏变化，再接整段。", "Practice {0}; the last two notes are closer together. Clap the rhythm change before reconnecting the section.", "{0}の最後の2音は間隔が短くなります。手拍子で変化を確認し、区間へ接続。", @"单练([^，]{1,100})，末两键间隔缩短；先拍清这次节奏变化，再接整段。" },
            new[] { "单练{0}，末两键间隔拉长；先拍清这次节奏变化，再接整段。", "Practice {0}; the last two notes are farther apart. Clap the rhythm change before reconnecting the section.", "{0}の最後の2音は間隔が長くなります。手拍子で変化を確認し、区間へ接続。", @"单练([^，]{1,100})，末两键间隔拉长；先拍清这次节奏变化，再接整段。" },
            new[] { "先走完整条天键，再按原间隔加入{0}地键；地键落下时天键仍要跟住。", "Follow the whole Field, then add keyboard notes {0} at their original spacing. Keep tracking the Field throughout.", "空域を最後まで追い、元の間隔で地上 {0}を加えます。地上を打つ間も空域を追い続けましょう。", @"先走完整条天键，再按原间隔加入([^地]{1,100})地键；地键落下时天键仍要跟住。" },
            new[] { "先稳住{0}地键，再把同拍天键合进去；重点对齐这一拍。", "Stabilize floor notes {0}, then align the Field on the same beat.", "地上 {0}を安定させ、同拍の空域を合わせます。", @"先稳住([^地]{1,100})地键，再把同拍天键合进去；重点对齐这一拍。" },
            new[] { "先练{0}，再接下一键。", "Practice {0}, then add the next note.", "{0}を練習し、次のノーツを加えます。", @"先练([^，]{1,100})，再接下一键。" },
        };

        /// <summary>
        /// Guards _language and Cache together. Translate reads _language without locking and
        /// depends on being called from T while this lock is held, or from its own recursion.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Holds translations for the current language only, keyed by the exact Chinese input under
        /// ordinal comparison, so inputs that differ in any single character are cached separately.
        /// Set clears it on every real language change, and T clears it whenever a miss finds 1024
        /// entries already stored.
        /// </summary>
        private static readonly Dictionary<string, string> Cache =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Build runs on the first Value access, which happens in the first non-Chinese
        /// translation, so a session that stays in Chinese never compiles a pattern. The Lazy
        /// constructor used here is thread-safe and runs Build once; if Build throws, for example
        /// on a malformed catalog pattern, Lazy stores that exception and rethrows it on every
        /// later access. Catalog is declared above this field, so it is assigned before this
        /// initializer runs.
        /// </summary>
        private static readonly Lazy<Dictionary<char, List<Entry>>> EntryMap =
            new Lazy<Dictionary<char, List<Entry>>>(Build);
        /// <summary>
        /// Holds the enum's zero value until Set first changes it; it is written only inside the
        /// Sync lock.
        /// </summary>
        private static UiLanguage _language;
        /// <summary>
        /// Counts effective language changes. It is incremented with Interlocked inside the lock
        /// and read with Volatile.Read outside it. After int.MaxValue it wraps to int.MinValue, so
        /// a reader should test for inequality rather than compare order.
        /// </summary>
        private static int _revision;

        /// <summary>
        /// Locked so the value seen matches what T will use for the same language; it can still
        /// change as soon as the lock is released.
        /// </summary>
        public static UiLanguage Language
        {
            get { lock (Sync) return _language; }
        }

        /// <summary>
        /// Lock-free read for callers that keep the last seen value and redo their T calls when it
        /// differs. Set increments it after clearing the cache, inside the same lock, and T takes
        /// that lock, so a caller that sees the new number and then calls T gets text in the new
        /// language.
        /// </summary>
        public static int Revision { get { return Volatile.Read(ref _revision); } }

        /// <summary>
        /// Reads the language once through the locked getter and maps it; the resulting code can be
        /// out of date as soon as it returns.
        /// </summary>
        public static string Code
        {
            get { return CodeFor(Language); }
        }

        /// <summary>
        /// Maps a language to a short tag. Only Japanese and English have their own cases; Chinese
        /// and any out-of-range cast value fall to the default. Feeding each result back into Parse
        /// returns the original language: "ja" gives Japanese, "en" gives English, and "zh-CN"
        /// gives Chinese through Parse's default case.
        /// </summary>
        public static string CodeFor(UiLanguage language)
        {
            switch (language)
            {
                case UiLanguage.Japanese:
                    return "ja";
                case UiLanguage.English:
                    return "en";
                // Chinese and any unnamed enum value both end here.
                default:
                    return "zh-CN";
            }
        }

        /// <summary>
        /// Turns a stored or user-supplied tag back into a language, accepting only the listed
        /// spellings and defaulting to Chinese. Parse never throws, because a null code is treated
        /// as an empty string.
        /// </summary>
        public static UiLanguage Parse(string code)
        {
            // Surrounding whitespace is trimmed and case is folded with invariant rules, so "
            // EN-US " gives English. Only the exact listed forms are recognized; "en-gb" or
            // "ja_jp" fall through to Chinese.
            switch ((code ?? "").Trim().ToLowerInvariant())
            {
                case "en":
                case "en-us":
                case "english":
                    return UiLanguage.English;
                case "ja":
                case "ja-jp":
                case "japanese":
                    return UiLanguage.Japanese;
                // Any unrecognized code, including an empty one and "zh-CN", selects Chinese.
                default:
                    return UiLanguage.Chinese;
            }
        }

        /// <summary>
        /// Changes the language used by T for every caller. A call that does not change the
        /// language has no side effects; a real change empties the cache and advances Revision in
        /// one locked step.
        /// </summary>
        public static void Set(UiLanguage language)
        {
            // Checks the underlying integer so only 0 through 2 are accepted; any other cast
            // value, for example (UiLanguage)7, is replaced by Chinese before the lock is taken.
            if ((int)language < 0 || (int)language > 2)
            {
                language = UiLanguage.Chinese;
            }
            lock (Sync)
            {
                // Setting the current language again returns early, so the cache is kept and
                // Revision stays the same; callers watching Revision see no change.
                if (_language == language)
                {
                    return;
                }
                // The language write, the cache clear and the revision increment all happen while
                // the lock is held, so no T call can cache a translation for the old language
                // after the switch. Interlocked is used because Revision readers do not take the
                // lock.
                _language = language;
                Cache.Clear();
                Interlocked.Increment(ref _revision);
            }
        }

        /// <summary>
        /// Pure predicate that reads no static state; every condition must hold for a true result.
        /// The UI flags require an open panel with settings open, no capture in progress, and a
        /// queued epoch equal to the panel epoch.
        /// </summary>
        public static bool CanSelect(
            double value,
            bool panelOpen,
            bool settingsOpen,
            bool capturing,
            int queuedEpoch,
            int panelEpoch)
        {
            // The value must be an integral finite double from 0 through 2, the same integer range
            // Set accepts. Examples: 1.0 passes; 1.5 fails the truncation test; NaN and infinities
            // fail IsFinite; 3.0 fails the upper bound. -0.0 passes, since it equals its
            // truncation and compares as not less than 0.0.
            return panelOpen && settingsOpen && !capturing && queuedEpoch == panelEpoch &&
                   double.IsFinite(value) &&
                   value == Math.Truncate(value) &&
                   value >= 0.0 && value <= 2.0;
        }

        /// <summary>
        /// Main entry point. Null becomes an empty string and an empty string is returned as is. In
        /// Chinese the input comes back unchanged and nothing is cached; otherwise a repeated input
        /// returns the stored string from the cache without scanning again.
        /// </summary>
        public static string T(string text)
        {
            // Null and empty inputs are handled before the lock, so they never touch the cache or
            // the entry map.
            if (string.IsNullOrEmpty(text))
            {
                return text ?? "";
            }

            lock (Sync)
            {
                // Chinese returns the input unchanged: nothing is looked up or cached, and
                // EntryMap stays unbuilt.
                if (_language == UiLanguage.Chinese)
                {
                    return text;
                }

                string cached;
                // A hit returns the same string instance stored by an earlier miss for the current
                // language.
                if (Cache.TryGetValue(text, out cached))
                {
                    return cached;
                }

                // A top-level call starts at depth 0, which allows two further levels of capture
                // translation beneath it.
                cached = Translate(text, 0);
                // Eviction is all at once, not per entry: when a miss finds 1024 entries already
                // stored, every entry is dropped and only the new one is added, so the count falls
                // to 1. Hits never trigger a clear.
                if (Cache.Count >= 1024)
                {
                    Cache.Clear();
                }
                // The key was just missed under the same lock, so this adds a new entry rather
                // than overwriting one.
                Cache[text] = cached;
                return cached;
            }
        }

        /// <summary>
        /// Greedy single left-to-right pass with no backtracking between entries: once an entry
        /// matches at a position, the scan jumps past it, and a different split that might have
        /// covered more text is never tried. Its result depends on _language, which is read without
        /// locking, so it must only be called while T holds Sync. Characters that no entry covers
        /// keep their Chinese form, with the English punctuation conversion below.
        /// </summary>
        private static string Translate(string text, int depth)
        {
            // The first access builds the bucket map.
            Dictionary<char, List<Entry>> map = EntryMap.Value;
            // The starting capacity is only a size hint; the builder grows as needed.
            StringBuilder output = new StringBuilder(text.Length + 32);
            int i = 0;
            // Every pass through the loop moves i forward by at least one: an unmatched character
            // adds 1, and a matched entry adds a length that Match guarantees is positive.
            while (i < text.Length)
            {
                Entry matched = null;
                Match match = null;
                int length = 0;
                List<Entry> candidates;
                // Only entries whose Source begins with exactly this character are tried here.
                if (map.TryGetValue(text[i], out candidates))
                {
                    // Candidates are tried in Build's order and the first success wins. Example:
                    // for "先练1轨，再接下一键。" the entry "先练{0}，再接下一键。" (LiteralLength 9) is tried before
                    // "先练{0}，再接{1}。" (6) and "先练" (2), so it captures "1轨". That capture is then
                    // translated through the "{0}轨" entry, giving "lane 1", and the English result
                    // is "Practice lane 1, then add the next note."
                    foreach (Entry candidate in candidates)
                    {
                        if (candidate.Match(text, i, out match, out length))
                        {
                            matched = candidate;
                            break;
                        }
                    }
                }
                // Fallback for entries whose Source starts with a placeholder, tried only at a
                // character that char.IsDigit accepts and only after the character's own bucket
                // has failed. Such an entry therefore cannot match starting at a sign such as "−",
                // even when its pattern allows one, because the sign is not a digit.
                if (matched == null && char.IsDigit(text[i]) &&
                    map.TryGetValue('\0', out candidates))
                {
                    foreach (Entry candidate in candidates)
                    {
                        if (candidate.Match(text, i, out match, out length))
                        {
                            matched = candidate;
                            break;
                        }
                    }
                }

                // No entry covers this position, so exactly one character is emitted and the scan
                // moves on by one.
                if (matched == null)
                {
                    char current = text[i++];
                    // English turns the full-width 。；： into . ; : and maps both ， and 、 to a
                    // comma. Japanese keeps the full-width forms unchanged.
                    if (_language == UiLanguage.English && "。；：，、".IndexOf(current) >= 0)
                    {
                        output.Append(current == '。' ? '.' :
                                      current == '；' ? ';' :
                                      current == '：' ? ':' : ',');
                        // A space follows only when more text comes and that text does not already
                        // start with whitespace. Examples: "甲，乙" becomes "甲, 乙"; a trailing "，"
                        // becomes "," with no space; "甲， 乙" keeps its single existing space.
                        if (i < text.Length && !char.IsWhiteSpace(text[i]))
                        {
                            output.Append(' ');
                        }
                    }
                    else
                    {
                        output.Append(current);
                    }
                    continue;
                }

                // Chinese never reaches this point because T returns first, so any language other
                // than English receives the Japanese text.
                string replacement = _language == UiLanguage.English
                    ? matched.English
                    : matched.Japanese;
                // match is non-null only when the winning entry has a pattern; literal entries
                // skip formatting entirely.
                if (match != null)
                {
                    // Groups.Count includes group 0, the whole match, so this gives one argument
                    // per capturing group; groups written as (?:...) do not count. Depth example:
                    // a top-level call at 0 translates its captures at depth 1, their captures are
                    // translated at depth 2, and captures found at depth 2 are inserted
                    // untranslated.
                    object[] args = new object[match.Groups.Count - 1];
                    for (int g = 0; g < args.Length; g++)
                    {
                        // A capture group that took no part in the match yields an empty string,
                        // and translating an empty string returns it unchanged.
                        string value = match.Groups[g + 1].Value;
                        // Bounded recursion translates recorded observations while still
                        // falling back to their Chinese text for untranslated variants.
                        args[g] = depth < 2 ? Translate(value, depth + 1) : value;
                    }
                    // The arguments are strings and are inserted in the order the template names
                    // them, so a translation may put {1} before {0}. A template that names an
                    // index beyond the arguments throws FormatException here, inside T's lock.
                    replacement = string.Format(CultureInfo.InvariantCulture, replacement, args);
                }
                // Applies only when the whole Source is exactly 偏早 or 偏晚, never to longer entries
                // that contain those characters, and only when something not ending in whitespace
                // has already been written. Inside a recursive capture the output starts empty, so
                // "延迟：稳定偏早" becomes "Timing: consistently early" with no extra mark. Japanese uses
                // the middle dot "・" instead of the English " · ".
                if ((matched.Source == "偏早" || matched.Source == "偏晚") &&
                    output.Length > 0 && !char.IsWhiteSpace(output[output.Length - 1]))
                {
                    // "early/late" is a side adjective in English. Put a visible separator before
                    // the existing "region/overall" noun instead of producing "twoearly hits".
                    output.Append(_language == UiLanguage.English ? " · " : "・");
                }
                // For regex entries this is the formatted template; for literal entries it is the
                // stored translation unchanged.
                output.Append(replacement);
                // Moves past the matched text: the full match for regex entries, or the Source
                // length for literal ones.
                i += length;
                // Separates English sentences that come out back to back. Example:
                // "多段复现，优先练习。单段证据，暂不认定为稳定弱项。" yields "Recurring across sections; prioritize this.
                // One section alone does not establish a recurring weakness." because 单 counts as
                // a letter to char.IsLetter. No space is added before a digit, a punctuation mark
                // or whitespace. An unmatched "。" is handled by the punctuation branch instead.
                if (_language == UiLanguage.English && replacement.EndsWith(".") &&
                    i < text.Length && char.IsLetter(text[i]))
                {
                    output.Append(' ');
                }
            }
            return output.ToString();
        }

        /// <summary>
        /// Builds the lookup used by Translate: one bucket per first character of Source, each
        /// ordered so that the most specific entries come first. Runs once, through EntryMap.
        /// </summary>
        private static Dictionary<char, List<Entry>> Build()
        {
            Dictionary<char, List<Entry>> result = new Dictionary<char, List<Entry>>();
            // Each row becomes exactly one entry. Every row needs at least three strings, since
            // the first three are read unconditionally, and any string past the fourth is ignored.
            foreach (string[] row in Catalog)
            {
                // A fourth string turns the row into a pattern entry; rows with three strings are
                // literal.
                Entry entry = new Entry(
                    row[0], row[1], row[2], row.Length > 3 ? row[3] : null);
                // Keys beginning with an opening brace share the '\0' bucket, which Translate
                // consults only at digit positions.
                char key = row[0][0] == '{' ? '\0' : row[0][0];
                List<Entry> bucket;
                // Rows sharing a first character are collected in catalog order before sorting; a
                // duplicate Source simply adds a second entry to the same bucket.
                if (!result.TryGetValue(key, out bucket))
                {
                    result[key] = bucket = new List<Entry>();
                }
                bucket.Add(entry);
            }
            // Ordering is per bucket only, because Translate compares entries only within the
            // bucket for the current character.
            foreach (List<Entry> bucket in result.Values)
            {
                // Descending order, so longer phrases are tried before their prefixes. Example in
                // the 空 bucket: "空域保持段" (LiteralLength 5) comes before "空域保持" (4) and "空域" (2), so
                // the input "空域保持段" becomes "Field tracking section" rather than "Field tracking"
                // followed by an untouched 段. List.Sort is not stable, so entries equal on both
                // keys keep no guaranteed relative order.
                bucket.Sort(delegate(Entry a, Entry b)
                {
                    // The tie-break puts the longer Source first among equal literal lengths,
                    // which favours templates with placeholders. Example: "保持{0}；" (LiteralLength
                    // 3, Source length 6) sorts ahead of "保持＋" (3 and 3). The sort never considers
                    // how much text a pattern's captures can take.
                    int byLength = b.LiteralLength.CompareTo(a.LiteralLength);
                    return byLength == 0 ? b.Source.Length.CompareTo(a.Source.Length) : byLength;
                });
            }
            // Every bucket is sorted before the map is returned.
            return result;
        }
    }
}
