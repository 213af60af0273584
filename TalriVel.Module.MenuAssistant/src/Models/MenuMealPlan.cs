/*
 * Holds one meal of a multi-meal booking as a bindable object that raises PropertyChanged when a
 * property's value changes. Every stored property's setter goes through SetField. SetField
 * compares old and new values with the default equality comparer and returns true only when the
 * value was replaced. Setters use that result to also announce derived properties such as Title,
 * EditorText or the text wrappers, so a view bound to either form stays in step. The text wrappers
 * parse user input and fall back to 0 or null. Members marked JsonIgnore are recomputed on read
 * and left out of JSON; Title has no such mark.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Module.MenuAssistant.Models
{
    /// <summary>
    /// 一次多餐预定中的单餐方案。每餐保持独立来源、价格和菜单。
    /// </summary>
    public sealed class MenuMealPlan : INotifyPropertyChanged
    {
        /// <summary>
        /// Each new instance gets a fresh id, which the setter or deserialization may replace.
        /// </summary>
        private Guid _id = Guid.NewGuid();
        private Guid _menuId;
        private int _mealIndex;
        private string _mealPeriod = "中餐";
        private string _rawMenuText = string.Empty;
        private DateTime? _useDate;
        private int _guestCount;
        private decimal? _totalPrice;
        private string _escortLocation = string.Empty;
        private int _escortGuestCount;

        public Guid Id { get => _id; set => SetField(ref _id, value); }
        public Guid MenuId { get => _menuId; set => SetField(ref _menuId, value); }

        public int MealIndex
        {
            get => _mealIndex;
            set
            {
                // Title is derived from MealIndex, so it is announced only when the index actually
                // changed.
                if (SetField(ref _mealIndex, value))
                {
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        public string MealPeriod { get => _mealPeriod; set => SetField(ref _mealPeriod, value ?? string.Empty); }
        public string RawMenuText
        {
            get => _rawMenuText;
            set
            {
                // Null is stored as empty, and EditorText is announced too because it reads and
                // writes this same field.
                if (SetField(ref _rawMenuText, value ?? string.Empty))
                {
                    OnPropertyChanged(nameof(EditorText));
                }
            }
        }
        public DateTime? UseDate { get => _useDate; set => SetField(ref _useDate, value); }

        public int GuestCount
        {
            get => _guestCount;
            set
            {
                if (SetField(ref _guestCount, value))
                {
                    OnPropertyChanged(nameof(GuestCountText));
                }
            }
        }

        public decimal? TotalPrice
        {
            get => _totalPrice;
            set
            {
                if (SetField(ref _totalPrice, value))
                {
                    OnPropertyChanged(nameof(TotalPriceText));
                }
            }
        }

        public string EscortLocation
        {
            get => _escortLocation;
            set
            {
                if (SetField(ref _escortLocation, value ?? string.Empty))
                {
                    OnPropertyChanged(nameof(HasEscortMeal));
                    OnPropertyChanged(nameof(EscortSummary));
                }
            }
        }

        public int EscortGuestCount
        {
            get => _escortGuestCount;
            set
            {
                // Negative input is clamped to 0 before comparison, so setting -3 when the count
                // is already 0 raises nothing.
                if (SetField(ref _escortGuestCount, Math.Max(0, value)))
                {
                    OnPropertyChanged(nameof(EscortGuestCountText));
                    OnPropertyChanged(nameof(HasEscortMeal));
                    OnPropertyChanged(nameof(EscortSummary));
                }
            }
        }

        /// <summary>
        /// Recomputed on every read from EscortLocation and EscortGuestCount, whose setters
        /// announce it.
        /// </summary>
        [JsonIgnore]
        public bool HasEscortMeal => MultiMealSchedulingRules.IsEscortEnabled(
            EscortLocation,
            EscortGuestCount);

        [JsonIgnore]
        public string EscortSummary => HasEscortMeal
            ? $"司陪餐：{(string.IsNullOrWhiteSpace(EscortLocation) ? "未填写地点" : EscortLocation.Trim())} -- {EscortGuestCount}位 -- 带☆的菜"
            : string.Empty;

        public string Title => $"第{MealIndex}餐";
        [JsonIgnore]
        public string EditorText { get => RawMenuText; set => RawMenuText = value ?? string.Empty; }
        [JsonIgnore]
        public string GuestCountText
        {
            // Zero or negative counts display as empty text. On write, surrounding spaces are
            // trimmed, and unparseable or negative text becomes 0, e.g. " 12 " gives 12 and "abc"
            // gives 0.
            get => GuestCount <= 0 ? string.Empty : GuestCount.ToString();
            set => GuestCount = int.TryParse(value?.Trim(), out var parsed) && parsed >= 0 ? parsed : 0;
        }
        [JsonIgnore]
        public string EscortGuestCountText
        {
            get => EscortGuestCount <= 0 ? string.Empty : EscortGuestCount.ToString();
            set => EscortGuestCount = int.TryParse(value?.Trim(), out var parsed) && parsed >= 0
                ? parsed
                : 0;
        }
        [JsonIgnore]
        public string TotalPriceText
        {
            // "0.##" drops trailing zeros, so 128.50 shows as "128.5" and 100 as "100". Invalid or
            // negative input clears the price to null instead of 0.
            get => TotalPrice?.ToString("0.##") ?? string.Empty;
            set => TotalPrice = decimal.TryParse(value?.Trim(), out var parsed) && parsed >= 0 ? parsed : null;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Returns whether the field changed, so callers can raise extra notifications only on a
        /// real change. CallerMemberName supplies the calling property's name.
        /// </summary>
        private bool SetField<T>(
            ref T field,
            T value,
            [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
