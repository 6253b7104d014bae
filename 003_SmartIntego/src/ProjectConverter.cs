/*
 * Upgrades a freshly deserialized project in place and returns the same instance. It fills missing
 * collections and defaults so later code can rely on them. The stored file version is written to
 * CurrentVersion and is also used to recompute lock types for files older than version 3. The
 * steps run in this order: lock sectors, lock timing defaults, card configuration fixes, the
 * coupling time range, second-generation card configurations and areas, and the second lock sector
 * list. Finally ScandFireMode2 is set to 30.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartIntego
{
    internal static class ProjectConverter
    {
        internal static ProjectContent Convert(ProjectContent source, ushort version)
        {
            source.CurrentVersion = version;
            if (source != null && source.WhiteList == null) source.WhiteList = new List<byte[]>();
            if (source != null)
            {
                if (source.LockSectors == null) source.LockSectors = new List<LockSector>();
                // A project with no sectors gets one sector, Id 1, holding the lock id of every
                // lock node under every central node.
                if (source.LockSectors.Count == 0)
                {
                    var sector = new LockSector { Id = 1, Name = string.Format(Properties.Resources.SectorItemName, 1) };
                    source.LockSectors.Add(sector);
                    foreach (var cenNode in source.CenNodes)
                    {
                        foreach (var lockNode in cenNode.LockNodes)
                        {
                            sector.Locks.Add(lockNode.Lock.Id);
                        }
                    }
                }

                foreach (var lockNode in source.CenNodes.SelectMany(x => x.LockNodes))
                {
                    // A zero value counts as unset: the fire mode time defaults to 120 and the
                    // coupling time to 5.
                    if (lockNode.Lock.ScandFiremodeTime == 0) lockNode.Lock.ScandFiremodeTime = 120;
                    if (lockNode.Lock.CouplingTime200ms == 0) lockNode.Lock.CouplingTime200ms = 5;
                    // Only files before version 3 get their lock type derived from the equipment
                    // string; newer files keep the stored LockType.
                    if (version < 3 && !string.IsNullOrEmpty(lockNode.Lock.Equipment))
                        lockNode.Lock.LockType = NativeMethods.GetLockTypeByEquipStr(lockNode.Lock.Equipment);
                }

                if (source.CardCfgs != null)
                {
                    foreach (var cardCfg in source.CardCfgs)
                    {
                        // A configuration with both protocols off gets both turned on, matching
                        // the field defaults.
                        if (!cardCfg.Is14443A && !cardCfg.Is14443B)
                        {
                            cardCfg.Is14443A = true;
                            cardCfg.Is14443B = true;
                        }
                        if (cardCfg.Params != null)
                        {
                            // The number of setups drives the loop, and parameter names use a
                            // one-based suffix. For example, with two setups where CardType_2 is
                            // "MIFARE", IsMad_2 and MadAid_2 are added with value "0" if absent,
                            // while CardType_1 is checked on its own.
                            for (var i = 0; i < cardCfg.Setups.Count; i++)
                            {
                                var setupIdx = i + 1;
                                if (cardCfg.Params.Any(y => y.Name == "CardType_" + setupIdx && y.Value == "MIFARE"))
                                {
                                    // The All checks keep existing values and never add a second
                                    // parameter with the same name.
                                    if (cardCfg.Params.All(y => y.Name != "IsMad_" + setupIdx)) cardCfg.Params.Add(new CardCfgParam { Name = "IsMad_" + setupIdx, Value = "0" });
                                    if (cardCfg.Params.All(y => y.Name != "MadAid_" + setupIdx)) cardCfg.Params.Add(new CardCfgParam { Name = "MadAid_" + setupIdx, Value = "0" });
                                }
                            }
                        }
                    }
                }
            }

            // Values outside 3..25 inclusive are reset to 5; for example 2 or 26 becomes 5, and 25
            // is kept.
            if (source.CouplingTime < 3 || source.CouplingTime > 25) source.CouplingTime = 5;

            if (source != null)
            {
                if (source.CardCfgs2 == null) source.CardCfgs2 = new List<CardCfg2>();
                // This guarantees at least one configuration (Id 1), so FirstOrDefault below finds
                // it.
                if (source.CardCfgs2.Count == 0)
                {
                    source.CardCfgs2.Add(new CardCfg2
                    {
                        Id = 1,
                        Name = string.Format(Properties.Resources.CardCfgItemName, 1),
                    });
                }
                // A second DESFire configuration (Id 2) with copied names and values is created
                // only when the first configuration is DESFire. Otherwise the field stays null,
                // and the check runs again on the next load.
                if (source.CardCfgDesfireOld2 == null)
                {
                    var firstDesfireCfg = source.CardCfgs2.FirstOrDefault();
                    if (firstDesfireCfg != null && firstDesfireCfg.Type == CardCfg2.CardCfgType.DESFire)
                    {
                        source.CardCfgDesfireOld2 = new CardCfg2();
                        source.CardCfgDesfireOld2.Id = 2;
                        source.CardCfgDesfireOld2.Name = string.Format(Properties.Resources.CardCfgItemName, 2);
                        source.CardCfgDesfireOld2.Type = CardCfg2.CardCfgType.DESFire;
                        foreach (var param in firstDesfireCfg.Params)
                        {
                            source.CardCfgDesfireOld2.Params.Add(new CardCfgParam { Name = string.Copy(param.Name), Value = string.Copy(param.Value) });    
                        }
                    }
                }

                if (source.AreaConfig2 == null)
                {
                    source.AreaConfig2 = new AreaConfig2();
                }
                foreach (var area in source.AreaConfig2.Areas)
                {
                    // When an area was saved without a group list, it gets an empty list and every
                    // lock's group profile in that area is cleared to match.
                    var hasGroups = area.Groups != null;
                    if (!hasGroups) area.Groups = new List<GroupItem2>();
                    foreach (var lockItem in area.Locks)
                    {
                        if (!hasGroups) lockItem.GroupProfile.Groups.Clear();
                        // The escape-and-return timeout is raised to at least 1.
                        if (lockItem.Config.EscapeAndReturnTimeout < 1)
                        {
                            lockItem.Config.EscapeAndReturnTimeout = 1;
                        }
                    }

                    // An area with no time zone takes the local machine's zone. The rule used is
                    // the adjustment rule whose date range contains the current time, and
                    // SingleOrDefault throws if more than one rule matches.
                    if (area.TimeZone == null)
                    {
                        var timeZone = TimeZoneInfo.Local;
                        area.TimeZone = timeZone.Id;
                        var rules = timeZone.GetAdjustmentRules();
                        var rule = rules.SingleOrDefault(x => x.DateStart <= DateTime.Now && DateTime.Now <= x.DateEnd);

                        area.UseDls = timeZone.SupportsDaylightSavingTime && rule != null;
                        area.IsCustomDls = false;
                        area.StandardBias = (int)timeZone.BaseUtcOffset.TotalMinutes;
                        // Standard-time fields come from DaylightTransitionEnd and daylight fields
                        // from DaylightTransitionStart, with biases in minutes. Without a rule the
                        // values are week 1, Sunday, month 1, daylight bias 0, and UseDls is
                        // false.
                        area.StandardWeek = (ushort)(rule != null ? rule.DaylightTransitionEnd.Week : 1);
                        area.StandardDayOfWeek = (ushort)(rule != null ? rule.DaylightTransitionEnd.DayOfWeek : DayOfWeek.Sunday);
                        area.StandardMonth = (ushort)(rule != null ? rule.DaylightTransitionEnd.Month : 1);
                        area.DaylightBias = rule != null ? (int)rule.DaylightDelta.TotalMinutes : 0;
                        area.DaylightWeek = (ushort)(rule != null ? rule.DaylightTransitionStart.Week : 1);
                        area.DaylightDayOfWeek = (ushort)(rule != null ? rule.DaylightTransitionStart.DayOfWeek : DayOfWeek.Sunday);
                        area.DaylightMonth = (ushort)(rule != null ? rule.DaylightTransitionStart.Month : 1);
                    }
                }
            }

            if (source != null && source.LockSectors2 == null)
            {
                source.LockSectors2 = new List<LockSector2>();
            }

            // This is overwritten with 30 on every conversion, whatever value was stored.
            source.ScandFireMode2 = 30;
            return source;
        }


    }
}
