/*
 * Runs draws on one data set at a time, either rehearsal or live, as chosen by SwitchMode. Begin
 * checks the rules and locks a prize and count without writing anything. Reveal then picks winners
 * into a copy and saves it, and CompleteDisplay marks the batch shown and releases the lock. Other
 * edits go through Mutate, which changes a copy and swaps it in only after Store.Save returns;
 * several edits are refused while a draw is locked or an unsaved draw is pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace DravaRio
{
    /// <summary>彩排和正式数据完全隔离；批次先生成并落盘，再交给舞台展示。</summary>
    public sealed class LotteryService
    {
        public const int MaxBatchSize = 30;
        public readonly StateStore Store;
        public EventData Data { get; private set; }
        public Prize LockedPrize { get; private set; }
        public int LockedCount { get; private set; }
        public bool Locked => LockedPrize != null;
        public bool HasPendingCommit => pending != null;
        public string PendingBatchId => pendingBatchId;
        public Batch CurrentBatch { get; private set; }
        /// <summary>
        /// pending holds a drawn data copy whose save has not yet succeeded. replacementId names
        /// the voided result that a one-person redraw refills.
        /// </summary>
        EventData pending; string pendingBatchId, replacementId;
        public event Action Changed;

        public LotteryService(StateStore store, bool rehearsal) { Store = store; SwitchMode(rehearsal); }

        public void SwitchMode(bool rehearsal)
        {
            if (Locked || pending != null) throw new InvalidOperationException(L.T("请先完成当前批次"));
            Data = Store.Load(rehearsal);
            // An unshown batch is preferred so a reopened show resumes it; otherwise the newest
            // batch is chosen.
            CurrentBatch = Data.batches.LastOrDefault(b => !b.displayed) ?? Data.batches.LastOrDefault();
            Changed?.Invoke();
        }

        public void ReplaceData(EventData data, bool reset = false)
        {
            if (Locked || pending != null) throw new InvalidOperationException(L.T("当前批次中不可执行此操作"));
            if (reset) Store.Reset(data); else Store.Save(data);
            Data = data;
            CurrentBatch = Data.batches.LastOrDefault();
            Changed?.Invoke();
        }

        public void Mutate(Action<EventData> change)
        {
            if (Store.RecoveryRequired) throw new InvalidOperationException(L.T("请先核对并确认恢复副本"));
            if (pending != null) throw new InvalidOperationException(L.T("尚有待保存结果，请先重试保存"));
            // The change runs on a copy, so a throwing change or a failed save leaves Data
            // untouched and Changed unfired.
            var next = Data.Copy(); change(next); Store.Save(next); Data = next; Changed?.Invoke();
        }

        public void ConfigurePrize(Prize prize, bool template = false)
        {
            if (string.IsNullOrWhiteSpace(prize.name) || string.IsNullOrWhiteSpace(prize.title) || prize.quantity < 1 || prize.batchSize < 1)
                throw new InvalidOperationException(L.T("请填写奖项、奖品名称和正整数数量"));
            if (prize.batchSize > MaxBatchSize) throw new InvalidOperationException(L.T("每轮最多抽取 30 人，请调整每轮人数；奖品总份数可以超过 30"));
            Mutate(next =>
            {
                var list = template ? next.templates : next.prizes;
                var existing = list.FirstOrDefault(p => p.id == prize.id);
                if (!template)
                {
                    // The minimum is the active winners plus the locked count, when this prize is
                    // locked but not yet revealed. For example, 3 winners and a locked draw of 5
                    // give 8.
                    int minimum = next.Active(prize.id) + (Locked && CurrentBatch == null && LockedPrize.id == prize.id ? LockedCount : 0);
                    // While any replacement for this prize is unresolved, the quantity may not
                    // drop at all.
                    if (existing != null && (prize.quantity < minimum || next.replacements.Any(t => t.prizeId == prize.id && string.IsNullOrEmpty(t.resolvedResultId)) && prize.quantity < existing.quantity))
                        throw new InvalidOperationException(L.T("不能减少已中奖、已锁定或待补抽名额"));
                    bool addedCapacity = existing == null || prize.quantity > existing.quantity;
                    if (existing != null) list[list.IndexOf(existing)] = prize.Copy(); else list.Add(prize.Copy());
                    // This is checked only when capacity grows. Total quantity may not exceed the
                    // people count, and unfilled places may not exceed eligible people. With 10
                    // people and prizes of 4 and 5, raising the 5 to 7 makes 11, which throws
                    // before the save.
                    if (addedCapacity && (next.prizes.Sum(p => p.quantity) > next.people.Count || next.Unfilled() > next.Eligible().Count)) throw new InvalidOperationException(L.T("名额超过剩余合格人员，请调整数量"));
                }
                else { if (existing != null) list.Remove(existing); list.Add(prize.Copy()); }
            });
        }

        public void ActivateTemplate(string id, int quantity)
        {
            var template = Data.templates.First(t => t.id == id);
            // Each template can be activated only once; further places must be added to the prize
            // it produced.
            if (Data.prizes.Any(p => p.templateId == id)) throw new InvalidOperationException(L.T("模板已激活，请在原奖品追加数量"));
            var activated = template.Copy(); activated.templateId = id; activated.id = Guid.NewGuid().ToString("N"); activated.quantity = quantity;
            ConfigurePrize(activated);
        }

        public void DeletePrize(string id, bool template)
        {
            if (Locked && LockedPrize.id == id) throw new InvalidOperationException(L.T("当前奖品正在抽取"));
            // Templates skip this check. A prize with any result, including a voided one, cannot
            // be deleted.
            if (!template && Data.results.Any(r => r.prizeId == id)) throw new InvalidOperationException(L.T("已有抽取记录，请使用奖项重置处理关联结果"));
            Mutate(d => (template ? d.templates : d.prizes).RemoveAll(p => p.id == id));
        }
        public int Begin(string prizeId)
        {
            if (Locked) throw new InvalidOperationException(L.T("当前批次尚未完成"));
            // Unshown batches block a new draw unless a redraw is pending.
            if (Data.PendingReplacement == null && Data.batches.Any(b => !b.displayed)) throw new InvalidOperationException(L.T("请先展示完未完成批次"));
            if (Store.RecoveryRequired) throw new InvalidOperationException(L.T("请先核对恢复副本"));
            if (Data.people.Count == 0 || Data.expectedPeople != Data.people.Count) throw new InvalidOperationException(L.T("目标人数必须与有效名单一致"));
            var task = Data.PendingReplacement;
            if (task != null && prizeId != task.prizeId) throw new InvalidOperationException(L.T("请先完成待补抽奖项"));
            var prize = Data.prizes.FirstOrDefault(p => p.id == prizeId) ?? throw new InvalidOperationException(L.T("请选择奖品"));
            // A redraw always takes one person. Otherwise the count is the smaller of batch size
            // and remaining places; batch size 10 with 4 places left gives 4.
            int count = task != null ? 1 : Math.Min(prize.batchSize, Data.Remaining(prizeId));
            if (count > MaxBatchSize) throw new InvalidOperationException(L.T("每轮最多抽取 30 人，请在奖品设置中调整每轮人数"));
            if (count < 1) throw new InvalidOperationException(L.T("该奖品已抽完"));
            if (Data.Eligible().Count < count) throw new InvalidOperationException(L.T("剩余合格人员不足，待填名额将保留"));
            // A redraw reuses the prize snapshot of the batch that held the voided result, so it
            // shows the prize as it was first drawn.
            var original = task == null ? null : Data.batches.First(b => b.id == Data.results.First(r => r.id == task.invalidResultId).batchId);
            LockedPrize = (original?.prize ?? prize).Copy(); LockedCount = count;
            // Clearing CurrentBatch marks the draw as locked but not yet revealed, a state that
            // Reveal and ConfigurePrize both read.
            replacementId = task?.invalidResultId; CurrentBatch = null;
            return count;
        }

        public Batch Reveal()
        {
            if (!Locked) throw new InvalidOperationException(L.T("尚未开始抽奖"));
            // Calling again after a reveal returns the same batch without drawing.
            if (CurrentBatch != null) return CurrentBatch;
            // If an earlier save threw, pending still holds that draw, and it is saved again
            // rather than redrawn.
            if (pending == null)
            {
                pending = Data.Copy();
                var available = pending.Eligible();
                var batch = new Batch { id = Guid.NewGuid().ToString("N"), time = DateTimeOffset.Now.ToString("O"), prize = LockedPrize.Copy() };
                pendingBatchId = batch.id;
                for (int n = 0; n < LockedCount; n++)
                {
                    // Each pick is removed from the pool, so no person appears twice in one batch.
                    int i = SecureIndex(available.Count); var person = available[i]; available.RemoveAt(i);
                    var repair = string.IsNullOrEmpty(replacementId) ? null : pending.replacements.First(t => t.invalidResultId == replacementId);
                    // A redraw reuses the voided result's slot and records which result it
                    // replaces.
                    var result = new Result { id = Guid.NewGuid().ToString("N"), batchId = batch.id, slotId = repair?.slotId ?? Guid.NewGuid().ToString("N"), personId = person.id, personName = person.name, avatar = person.avatar, thumbnail = person.thumbnail, prizeId = LockedPrize.id, prizeName = LockedPrize.name, prizeTitle = LockedPrize.title, time = batch.time, replacesId = repair?.invalidResultId ?? "" };
                    batch.slots.Add(result.slotId); pending.results.Add(result); if (repair != null) repair.resolvedResultId = result.id;
                }
                pending.batches.Add(batch);
            }
            // Data switches to the new copy only after Save returns.
            Store.Save(pending); Data = pending; pending = null;
            CurrentBatch = Data.batches.First(b => b.id == pendingBatchId); Changed?.Invoke();
            return CurrentBatch;
        }

        public void CompleteDisplay()
        {
            if (CurrentBatch == null) return;
            // If marking the batch fails, the lock stays in place, so the display can be completed
            // again.
            string id = CurrentBatch.id; Mutate(d => d.batches.First(x => x.id == id).displayed = true);
            CurrentBatch = Data.batches.First(b => b.id == id); LockedPrize = null; LockedCount = 0; replacementId = null;
        }
        public void SelectBatch(string id) => CurrentBatch = Data.batches.First(b => b.id == id);

        public void Invalidate(string resultId, string reason)
        {
            if (Locked) throw new InvalidOperationException(L.T("请在结果停留阶段操作"));
            if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException(L.T("请填写作废原因"));
            Mutate(d =>
            {
                var r = d.results.First(x => x.id == resultId);
                if (!r.valid) throw new InvalidOperationException(L.T("该记录已经作废"));
                r.valid = false; r.invalidReason = reason.Trim(); r.invalidTime = DateTimeOffset.Now.ToString("O");
                // The voided slot is queued as a Replacement, which a later Reveal resolves by
                // filling resolvedResultId.
                d.replacements.Add(new Replacement { prizeId = r.prizeId, slotId = r.slotId, invalidResultId = r.id });
            });
        }

        public void Reset(string scope)
        {
            if (Locked) throw new InvalidOperationException(L.T("请先完成当前批次"));
            var next = Data.Copy();
            // "appearance" keeps only the title, subtitle and two directories from preferences.
            // Any other scope except "all" clears results, batches and replacements, and also
            // clears people or prizes for those two scopes.
            if (scope == "all") next = new EventData();
            else if (scope == "appearance") { var old = next.preferences; next.preferences = new Preferences { title = old.title, subtitle = old.subtitle, materialDirectory = old.materialDirectory, exportDirectory = old.exportDirectory }; }
            else
            {
                next.results.Clear(); next.batches.Clear(); next.replacements.Clear();
                if (scope == "people") { next.people.Clear(); next.expectedPeople = 0; }
                if (scope == "prizes") { next.prizes.Clear(); next.templates.Clear(); }
            }
            ReplaceData(next, true);
            if (scope != "appearance") Store.PurgeRetired();
            if (scope == "all" || scope == "people" || scope == "prizes")
            {
                // A file under assets is kept only when some person, prize, template or preference
                // still references its path relative to the active directory; every other file
                // there is deleted.
                var keep = new HashSet<string>(next.people.SelectMany(p => new[] { p.avatar, p.thumbnail, p.source }).Concat(next.prizes.Concat(next.templates).Select(p => p.image)).Concat(new[] { next.preferences.backgroundImage, next.preferences.logoImage }));
                string assets = Path.Combine(Store.ActiveDirectory, "assets");
                if (Directory.Exists(assets))
                    foreach (string file in Directory.GetFiles(assets, "*", SearchOption.AllDirectories))
                        if (!keep.Contains(file.Substring(Store.ActiveDirectory.Length + 1))) File.Delete(file);
            }
        }

        public static int SecureIndex(int max)
        {
            if (max <= 0) throw new ArgumentOutOfRangeException(nameof(max));
            // bound is the largest multiple of max that fits in uint, and values at or above it
            // are redrawn so every index is equally likely. For max 3, uint.MaxValue is already a
            // multiple of 3, so only that single value is rejected.
            uint bound = uint.MaxValue - (uint.MaxValue % (uint)max), value;
            byte[] bytes = new byte[4]; using var rng = RandomNumberGenerator.Create();
            do { rng.GetBytes(bytes); value = BitConverter.ToUInt32(bytes, 0); } while (value >= bound);
            return (int)(value % (uint)max);
        }
    }
}
