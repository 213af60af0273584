/*
 * Represents one stored menu record and also serves as the data for a library card through
 * ILibraryMenuCardData. Persisted data lives in plain auto-properties. Members marked JsonIgnore
 * hold runtime-only state, such as the duplicate flag and the multi-meal projection source and
 * index, or compose card text on every read. MenuDisplayText supplies the base text.
 * LibraryMenuText joins the schedule, location, details, table count, dish or menu text and
 * footer, dropping blank parts. The display toggles and IsSelected are the only members that raise
 * PropertyChanged. They do so through SetLibraryDisplayField, which also announces a fixed list of
 * dependent card strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Module.MenuAssistant.Models
{
    /// <summary>
    /// 餐单库中的一条核心记录。
    /// 为兼容数据库与旧数据，方法名和部分字段命名保留为 Menu。
    /// </summary>
    public sealed class MenuRecord : System.ComponentModel.INotifyPropertyChanged, TalriVel.UI.Controls.ILibraryMenuCardData
    {
        /// <summary>
        /// Backing fields for the toggles that raise change notifications; they all start false.
        /// </summary>
        private bool _isSelected;
        private bool _libraryShowTeam;
        private bool _libraryShowMealSequence;
        private bool _libraryShowMealStandard;

        /// <summary>单餐源餐单的唯一主键。</summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        public MenuType MenuType { get; set; } = MenuType.Individual;

        /// <summary>客户或单位名称。</summary>
        public string CustomerName { get; set; } = string.Empty;

        public Guid? CustomerId { get; set; }

        /// <summary>团队名称。多餐团队可通过卡片显示设置选择使用。</summary>
        public string TeamName { get; set; } = string.Empty;

        /// <summary>订餐人姓名。</summary>
        public string BookingPerson { get; set; } = string.Empty;

        /// <summary>库卡片标题。</summary>
        public string Name { get; set; } = string.Empty;

        public PriceMode PriceMode { get; set; } = PriceMode.PerPerson;

        /// <summary>
        /// Defaults to a single meal; HasMultipleMealsLabel and LibraryMealSequenceLabel both test
        /// MealCount &gt; 1.
        /// </summary>
        public int MealCount { get; set; } = 1;

        public int GuestCount { get; set; }

        public decimal? TotalPrice { get; set; }

        public decimal? PricePerPerson { get; set; }

        public decimal? ActualMealStandard { get; set; }

        /// <summary>是否在餐单输出/复制的餐标行显示餐标。</summary>
        public bool ShowMealStandardOnOutput { get; set; } = true;

        public DateTime? UseDate { get; set; }

        /// <summary>库卡片地点。多餐衍生餐单可使用各自地点。</summary>
        public string Location { get; set; } = string.Empty;

        public string UseTime { get; set; } = string.Empty;

        public string Notes { get; set; } = string.Empty;

        public string UnifiedNotes { get; set; } = string.Empty;

        /// <summary>
        /// Both timestamps default to local time at construction.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public DateTime UpdatedAt { get; set; } = DateTime.Now;

        public bool IsTemplate { get; set; }

        public bool IsArchived { get; set; }

        public bool IsCompleted { get; set; }

        public bool IsFavorite { get; set; }

        /// <summary>
        /// 餐单库中的选中状态。
        /// 这是“正在操作的餐单”，不是置顶，也不是客户筛选。
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetLibraryDisplayField(ref _isSelected, value, nameof(IsSelected));
        }


        public int UsageCount { get; set; }

        public DateTime? LastUsedAt { get; set; }

        public Guid? ContinuityId { get; set; }

        public string ContinuityName { get; set; } = string.Empty;

        public bool IsUndatedPreplan { get; set; }

        public bool HasEscortMeal { get; set; }

        public string EscortLocation { get; set; } = string.Empty;

        public int EscortGuestCount { get; set; }

        public List<MenuDish> Dishes { get; set; } = new();

        public string MenuNumber { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to one table; LibraryTableCountText shows a count only above 1.
        /// </summary>
        public int TableCount { get; set; } = 1;

        public string MealPeriod { get; set; } = "中餐";

        public string RawHeader { get; set; } = string.Empty;

        public string RawMenuText { get; set; } = string.Empty;

        public string CustomerPreference { get; set; } = string.Empty;

        public string InternalNotes { get; set; } = string.Empty;

        /// <summary>
        /// These label flags are computed on each read. HasDishAnnotation scans every dish and
        /// needs Dishes to be non-null.
        /// </summary>
        public bool HasMultipleMealsLabel => MealCount > 1;
        public bool HasCustomerLabel => !string.IsNullOrWhiteSpace(CustomerName);
        public bool HasContinuityLabel => !string.IsNullOrWhiteSpace(ContinuityName);
        public bool HasMenuRemarkLabel => !string.IsNullOrWhiteSpace(InternalNotes);
        public bool HasDishAnnotation => Dishes.Any(dish => !string.IsNullOrWhiteSpace(dish.Annotation));

        /// <summary>
        /// 疑似重复菜单的运行时标识。
        /// 仅用于列表高亮，不写入正式数据库字段。
        /// </summary>
        [JsonIgnore]
        public bool IsPossibleDuplicate { get; set; }


        [JsonIgnore]
        public string DuplicateStatusLabel => IsPossibleDuplicate ? "异常菜单" : string.Empty;

        /// <summary>
        /// 衍生多餐餐单的源餐单主键。
        /// 由数据库源餐单与 MealIndex 投影生成，不写入库记录数据。
        /// </summary>
        [JsonIgnore]
        public Guid? LibrarySourceMenuId { get; set; }

        /// <summary>
        /// 衍生多餐餐单的餐次，从 1 开始。
        /// 非投影餐单保持为空。
        /// </summary>
        [JsonIgnore]
        public int? LibraryMealIndex { get; set; }

        /// <summary>
        /// A record is treated as a projected meal of a multi-meal menu only when both the source
        /// id and the meal index are set.
        /// </summary>
        [JsonIgnore]
        public bool IsMultiMealLibraryCard => LibrarySourceMenuId.HasValue && LibraryMealIndex.HasValue;

        public string CustomerLabel => CustomerName;

        /// <summary>
        /// Projected cards title themselves by meal index, e.g. index 2 gives 第2餐; all other cards
        /// use Name.
        /// </summary>
        [JsonIgnore]
        public string LibraryCardTitle => IsMultiMealLibraryCard && LibraryMealIndex.HasValue
            ? $"第{LibraryMealIndex}餐"
            : Name;

        /// <summary>
        /// Projected cards show the sequence label only while LibraryShowMealSequence is on and are
        /// empty otherwise; other cards always show Name.
        /// </summary>
        [JsonIgnore]
        public string LibraryCardName => IsMultiMealLibraryCard
            ? LibraryShowMealSequence ? LibraryMealSequenceLabel : string.Empty
            : Name;

        /// <summary>
        /// Line endings are normalised to LF before counting. Text longer than 15 lines is cut to
        /// its first 14 lines plus an ellipsis line, e.g. 20 lines become 15. Text of 15 lines or
        /// fewer is returned unchanged, with its original line endings.
        /// </summary>
        public string CardDisplayText
        {
            get
            {
                var lines = MenuDisplayText
                    .Replace("\r\n", "\n")
                    .Split('\n');

                if (lines.Length > 15)
                {
                    return string.Join(Environment.NewLine, lines.Take(14))
                        + Environment.NewLine
                        + "……";
                }

                return MenuDisplayText;
            }
        }

        /// <summary>
        /// Projected meal cards use the multi-meal builder; everything else uses the single-menu
        /// builder.
        /// </summary>
        [JsonIgnore]
        public string StructuredDisplayText => IsMultiMealLibraryCard
            ? MenuTextPresentation.BuildMultiMealDisplayText(this)
            : MenuTextPresentation.BuildDisplayText(this);

        [JsonIgnore]
        public string LibraryDisplayText => StructuredDisplayText;

        [JsonIgnore]
        public string LibraryHeaderText
        {
            get
            {
                // Undated preplans show a placeholder whatever UseDate holds. Otherwise the date
                // is formatted as M月d日, e.g. 5 March gives 3月5日, and a null date gives empty text.
                var dateText = IsUndatedPreplan
                    ? "未设置日期"
                    : UseDate?.ToString("M月d日") ?? string.Empty;
                var firstLine = string.Join(
                    "  ",
                    new[] { dateText, MealPeriod?.Trim() }.Where(x => !string.IsNullOrWhiteSpace(x)));

                // The standard shown is the per-person price in PerPerson mode and the total price
                // otherwise. For example, 88 per person on a normal card gives "餐标 88元/位", while a
                // projected card drops the prefix and gives "88元/位". It appears only while
                // LibraryShowMealStandard is on.
                var standard = PriceMode == PriceMode.PerPerson ? PricePerPerson : TotalPrice;
                var secondLine = string.Join(
                    "  ",
                    new[]
                    {
                        GuestCount > 0 ? $"{GuestCount}位" : string.Empty,
                        LibraryShowMealStandard && standard.HasValue
                            ? $"{(IsMultiMealLibraryCard ? string.Empty : "餐标 ")}{standard:0.##}{(PriceMode == PriceMode.PerPerson ? "元/位" : "元")}"
                            : string.Empty
                    }.Where(x => !string.IsNullOrWhiteSpace(x)));

                // Blank lines are dropped, so the header has zero, one or two lines.
                return string.Join(
                    Environment.NewLine,
                    new[] { firstLine, secondLine }
                        .Where(x => !string.IsNullOrWhiteSpace(x)));
            }
        }

        /// <summary>
        /// Takes the header's first line. When date and meal period are both empty, this is the
        /// guest and standard line, and LibraryDetailsText is then empty.
        /// </summary>
        [JsonIgnore]
        public string LibraryScheduleText =>
            LibraryHeaderText.Split(Environment.NewLine).FirstOrDefault() ?? string.Empty;

        /// <summary>
        /// Projected cards show their own location. Other cards prefer the menu number and fall
        /// back to the location when no number is set.
        /// </summary>
        [JsonIgnore]
        public string LibraryLocationText => IsMultiMealLibraryCard
            ? Location.Trim()
            : string.IsNullOrWhiteSpace(MenuNumber) ? Location.Trim() : MenuNumber.Trim();

        [JsonIgnore]
        public string LibraryDetailsText =>
            LibraryHeaderText.Split(Environment.NewLine).Skip(1).FirstOrDefault() ?? string.Empty;

        /// <summary>
        /// Only projected cards show a table count, and only when there is more than one table.
        /// </summary>
        [JsonIgnore]
        public string LibraryTableCountText =>
            IsMultiMealLibraryCard && TableCount > 1 ? $"{TableCount}桌" : string.Empty;

        [JsonIgnore]
        public string LibraryMenuText
        {
            get
            {
                // The display text is parsed again on every read.
                var parsed = MenuTextParser.Parse(MenuDisplayText);

                // True when the parser recognised any card-level field: date, guests, amount,
                // per-person amount, tables, menu number or meal period.
                var hasStructuredCardData =
                    parsed.UseDate.HasValue
                    || parsed.GuestCount.HasValue
                    || parsed.Amount.HasValue
                    || parsed.PerPersonAmount.HasValue
                    || parsed.TableCount.HasValue
                    || !string.IsNullOrWhiteSpace(parsed.MenuNumber)
                    || !string.IsNullOrWhiteSpace(parsed.MealPeriod);

                var suppressSourceMetadata =
                    IsMultiMealLibraryCard
                    && hasStructuredCardData;

                // Plain dish names are listed when the parser found dishes and the card is either
                // not projected or projected with structured data. Otherwise the trimmed
                // GetMenuText result is used. For example, a projected card whose text yields
                // dishes but no card-level field falls back to GetMenuText.
                var menuText =
                    parsed.Dishes.Count > 0
                    && (!IsMultiMealLibraryCard || suppressSourceMetadata)
                        ? string.Join(
                            Environment.NewLine,
                            parsed.Dishes.Select(dish => dish.DishName))
                        : MenuTextPresentation
                          .GetMenuText(MenuDisplayText)
                          .Trim();

                // Fixed order: schedule, location, details, tables, menu, footer; blank parts are
                // skipped, so no empty lines appear.
                return string.Join(
                    Environment.NewLine,
                    new[]
                    {
                        LibraryScheduleText,
                        LibraryLocationText,
                        LibraryDetailsText,
                        LibraryTableCountText,
                        menuText,
                        LibraryFooterText
                    }.Where(value => !string.IsNullOrWhiteSpace(value)));
            }
        }

        /// <summary>
        /// Unlike the card-only members, MealPlans carries no JsonIgnore and is serialized with the
        /// record.
        /// </summary>
        public List<MenuMealPlan> MealPlans { get; set; } = new();

        [JsonIgnore]
        public bool LibraryShowTeam
        {
            get => _libraryShowTeam;
            set => SetLibraryDisplayField(ref _libraryShowTeam, value, nameof(LibraryShowTeam));
        }

        [JsonIgnore]
        public bool LibraryShowMealSequence
        {
            get => _libraryShowMealSequence;
            set => SetLibraryDisplayField(
                ref _libraryShowMealSequence,
                value,
                nameof(LibraryShowMealSequence));
        }

        [JsonIgnore]
        public bool LibraryShowMealStandard
        {
            get => _libraryShowMealStandard;
            set => SetLibraryDisplayField(
                ref _libraryShowMealStandard,
                value,
                nameof(LibraryShowMealStandard));
        }

        [JsonIgnore]
        public bool LibraryShowActualMealStandard
        {
            get => _libraryShowActualMealStandard;
            set => SetLibraryDisplayField(
                ref _libraryShowActualMealStandard,
                value,
                nameof(LibraryShowActualMealStandard));
        }

        /// <summary>
        /// This toggle starts true, while the other display toggles start false, so the actual
        /// standard shows by default.
        /// </summary>
        private bool _libraryShowActualMealStandard = true;

        /// <summary>
        /// 衍生多餐餐单区分标记。内部始终为“第x/N餐”，
        /// 但卡片根据用户设置决定是否显示。
        /// </summary>
        [JsonIgnore]
        public string LibraryMealSequenceLabel =>
            LibraryMealIndex.HasValue && MealCount > 1
                ? $"第{LibraryMealIndex}/{MealCount}餐"
                : string.Empty;

        /// <summary>
        /// 餐单库卡片末尾信息：司陪餐与备注。
        /// </summary>
        [JsonIgnore]
        public string LibraryFooterText
        {
            get
            {
                var lines = new List<string>();

                // The escort line depends only on EscortGuestCount > 0, not on the stored
                // HasEscortMeal flag. Projected cards format it through BuildEscortFooter, and
                // other cards inline it with a placeholder for a blank location.
                if (EscortGuestCount > 0)
                {
                    lines.Add(
                        IsMultiMealLibraryCard
                            ? MultiMealSchedulingRules.BuildEscortFooter(
                                EscortLocation,
                                EscortGuestCount)
                            : $"司陪：{(string.IsNullOrWhiteSpace(EscortLocation) ? "未填写地点" : EscortLocation.Trim())}  {EscortGuestCount}位");
                }

                // UnifiedNotes and Notes can each add a line with the same prefix, with
                // UnifiedNotes coming first.
                if (!string.IsNullOrWhiteSpace(UnifiedNotes))
                {
                    lines.Add("备注：" + UnifiedNotes.Trim());
                }

                if (!string.IsNullOrWhiteSpace(Notes))
                {
                    lines.Add("备注：" + Notes.Trim());
                }

                return string.Join(Environment.NewLine, lines);
            }
        }

        [JsonIgnore]
        public string DisplayTeamName => LibraryShowTeam
            ? string.IsNullOrWhiteSpace(TeamName) ? CustomerName : TeamName
            : string.Empty;

        [JsonIgnore]
        public string DisplayMealTitle => LibraryShowMealSequence ? LibraryMealSequenceLabel : string.Empty;

        [JsonIgnore]
        public string LibraryTeamName => IsMultiMealLibraryCard
            ? DisplayTeamName
            : MenuType == MenuType.Team
                ? string.IsNullOrWhiteSpace(TeamName) ? CustomerName : TeamName
                : string.Empty;

        [JsonIgnore]
        public string LibraryCustomerName => CustomerName;

        [JsonIgnore]
        public string LibraryActualMealStandard => DisplayActualMealStandard;

        [JsonIgnore]
        public string LibraryMealTitle => DisplayMealTitle;

        [JsonIgnore]
        public string DisplayActualMealStandard =>
            LibraryShowActualMealStandard && ActualMealStandard.HasValue
                ? $"实际餐标 {ActualMealStandard:0.##}{(PriceMode == PriceMode.PerPerson ? "元/位" : "元")}"
                : string.Empty;

        [JsonIgnore]
        public string StructuredCardDisplayText
        {
            get
            {
                var lines = StructuredDisplayText
                    .Replace("\r\n", "\n")
                    .Split('\n');

                // Same 15-line limit as CardDisplayText, applied to the structured text instead of
                // the raw display text.
                if (lines.Length > 15)
                {
                    return string.Join(Environment.NewLine, lines.Take(14))
                        + Environment.NewLine
                        + "……";
                }

                return StructuredDisplayText;
            }
        }

        public string MenuDisplayText
        {
            get
            {
                // Non-blank RawMenuText wins outright. Otherwise the text is RawHeader followed by
                // the non-blank dish names, and an empty RawHeader still produces an empty first
                // line.
                if (!string.IsNullOrWhiteSpace(RawMenuText))
                {
                    return RawMenuText;
                }

                var lines = new List<string> { RawHeader };
                lines.AddRange(
                    Dishes
                        .Where(x => !string.IsNullOrWhiteSpace(x.DishName))
                        .Select(x => x.DishName));

                return string.Join(Environment.NewLine, lines.ToArray());
            }
        }

        /// <summary>多餐单组名称。</summary>
        [JsonIgnore]
        public string LibrarySetName { get; set; } = string.Empty;

        /// <summary>库卡片高度。</summary>
        [JsonIgnore]
        public double LibraryCardHeight { get; set; } = 396;

        /// <summary>最近一次保存该餐单的设备标识。</summary>
        [JsonIgnore]
        public string LastModifiedDeviceId { get; set; } = string.Empty;

        [JsonIgnore]
        public string DuplicateSignature { get; set; } = string.Empty;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Does nothing when the value is unchanged. Otherwise it raises the changed property and
        /// then the same fixed list of dependent card properties, whichever toggle changed.
        /// Selecting a record therefore also refreshes that card text.
        /// </summary>
        private void SetLibraryDisplayField(ref bool field, bool value, string propertyName)
        {
            if (field == value)
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(this.DisplayTeamName)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(this.DisplayMealTitle)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(this.LibraryHeaderText)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(this.LibraryScheduleText)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(this.LibraryLocationText)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(this.LibraryDetailsText)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(this.LibraryMenuText)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(this.LibraryCardName)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(this.DisplayActualMealStandard)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(this.LibraryActualMealStandard)));
        }
    }
}
