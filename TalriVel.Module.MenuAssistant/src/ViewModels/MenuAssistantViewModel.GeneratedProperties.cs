using System.Linq;

namespace TalriVel.Module.MenuAssistant.ViewModels {
    public sealed partial class MenuAssistantViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject {
        [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public int ThirdDayMenuCount
        {
            get => _thirdDayMenuCount;
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(_thirdDayMenuCount, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.ThirdDayMenuCount);
                    _thirdDayMenuCount = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.ThirdDayMenuCount);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public bool UseCloudDataSource
        {
            get => _useCloudDataSource;
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_useCloudDataSource, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.UseCloudDataSource);
                    _useCloudDataSource = value;
                    OnUseCloudDataSourceChanged(value);
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.UseCloudDataSource);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public string ServerApiAddress
        {
            get => _serverApiAddress;
            [global::System.Diagnostics.CodeAnalysis.MemberNotNull("_serverApiAddress")]
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_serverApiAddress, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.ServerApiAddress);
                    _serverApiAddress = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.ServerApiAddress);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public string ServerConnectionStatus
        {
            get => _serverConnectionStatus;
            [global::System.Diagnostics.CodeAnalysis.MemberNotNull("_serverConnectionStatus")]
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_serverConnectionStatus, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.ServerConnectionStatus);
                    _serverConnectionStatus = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.ServerConnectionStatus);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public string ServerVersion
        {
            get => _serverVersion;
            [global::System.Diagnostics.CodeAnalysis.MemberNotNull("_serverVersion")]
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_serverVersion, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.ServerVersion);
                    _serverVersion = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.ServerVersion);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public string LastSyncDisplay
        {
            get => _lastSyncDisplay;
            [global::System.Diagnostics.CodeAnalysis.MemberNotNull("_lastSyncDisplay")]
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_lastSyncDisplay, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.LastSyncDisplay);
                    _lastSyncDisplay = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.LastSyncDisplay);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public string DataSyncStatus
        {
            get => _dataSyncStatus;
            [global::System.Diagnostics.CodeAnalysis.MemberNotNull("_dataSyncStatus")]
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_dataSyncStatus, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.DataSyncStatus);
                    _dataSyncStatus = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.DataSyncStatus);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public int PendingSyncCount
        {
            get => _pendingSyncCount;
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(_pendingSyncCount, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.PendingSyncCount);
                    _pendingSyncCount = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.PendingSyncCount);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public string SyncProgressText
        {
            get => _syncProgressText;
            [global::System.Diagnostics.CodeAnalysis.MemberNotNull("_syncProgressText")]
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_syncProgressText, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.SyncProgressText);
                    _syncProgressText = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.SyncProgressText);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public string SyncDeviceName
        {
            get => _syncDeviceName;
            [global::System.Diagnostics.CodeAnalysis.MemberNotNull("_syncDeviceName")]
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_syncDeviceName, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.SyncDeviceName);
                    _syncDeviceName = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.SyncDeviceName);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public bool IsSyncInProgress
        {
            get => _isSyncInProgress;
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_isSyncInProgress, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.IsSyncInProgress);
                    _isSyncInProgress = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.IsSyncInProgress);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public bool IsRealtimeConnected
        {
            get => _isRealtimeConnected;
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_isRealtimeConnected, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.IsRealtimeConnected);
                    _isRealtimeConnected = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.IsRealtimeConnected);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public string RealtimeConnectionStatus
        {
            get => _realtimeConnectionStatus;
            [global::System.Diagnostics.CodeAnalysis.MemberNotNull("_realtimeConnectionStatus")]
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_realtimeConnectionStatus, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.RealtimeConnectionStatus);
                    _realtimeConnectionStatus = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.RealtimeConnectionStatus);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public bool HasEditorCollaborationNotice
        {
            get => _hasEditorCollaborationNotice;
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_hasEditorCollaborationNotice, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.HasEditorCollaborationNotice);
                    _hasEditorCollaborationNotice = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.HasEditorCollaborationNotice);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public bool HasEditorConflict
        {
            get => _hasEditorConflict;
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_hasEditorConflict, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.HasEditorConflict);
                    _hasEditorConflict = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.HasEditorConflict);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public string EditorCollaborationMessage
        {
            get => _editorCollaborationMessage;
            [global::System.Diagnostics.CodeAnalysis.MemberNotNull("_editorCollaborationMessage")]
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_editorCollaborationMessage, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.EditorCollaborationMessage);
                    _editorCollaborationMessage = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.EditorCollaborationMessage);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public global::TalriVel.Module.MenuAssistant.Models.MenuSyncConflict? SelectedSyncConflict
        {
            get => _selectedSyncConflict;
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<global::TalriVel.Module.MenuAssistant.Models.MenuSyncConflict?>.Default.Equals(_selectedSyncConflict, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.SelectedSyncConflict);
                    _selectedSyncConflict = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.SelectedSyncConflict);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public bool IsSyncConflictComparisonOpen
        {
            get => _isSyncConflictComparisonOpen;
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_isSyncConflictComparisonOpen, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.IsSyncConflictComparisonOpen);
                    _isSyncConflictComparisonOpen = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.IsSyncConflictComparisonOpen);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public global::TalriVel.Module.MenuAssistant.Models.BusinessSyncConflict? SelectedBusinessSyncConflict
        {
            get => _selectedBusinessSyncConflict;
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<global::TalriVel.Module.MenuAssistant.Models.BusinessSyncConflict?>.Default.Equals(_selectedBusinessSyncConflict, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.SelectedBusinessSyncConflict);
                    _selectedBusinessSyncConflict = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.SelectedBusinessSyncConflict);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public bool IsBusinessSyncConflictComparisonOpen
        {
            get => _isBusinessSyncConflictComparisonOpen;
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_isBusinessSyncConflictComparisonOpen, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.IsBusinessSyncConflictComparisonOpen);
                    _isBusinessSyncConflictComparisonOpen = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.IsBusinessSyncConflictComparisonOpen);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public string MergedBusinessSyncPayload
        {
            get => _mergedBusinessSyncPayload;
            [global::System.Diagnostics.CodeAnalysis.MemberNotNull("_mergedBusinessSyncPayload")]
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_mergedBusinessSyncPayload, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.MergedBusinessSyncPayload);
                    _mergedBusinessSyncPayload = value;
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.MergedBusinessSyncPayload);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public global::TalriVel.Module.MenuAssistant.Models.MenuAssistantNavigationItem? SelectedNavigationItem
        {
            get => _selectedNavigationItem;
            set
            {
                if (!global::System.Collections.Generic.EqualityComparer<global::TalriVel.Module.MenuAssistant.Models.MenuAssistantNavigationItem?>.Default.Equals(_selectedNavigationItem, value))
                {
                    OnPropertyChanging(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.SelectedNavigationItem);
                    _selectedNavigationItem = value;
                    OnSelectedNavigationItemChanged(value);
                    OnPropertyChanged(global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.SelectedNavigationItem);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        private void OnSelectedMultiMealImportTemplateChanged(global::TalriVel.Module.MenuAssistant.ViewModels.MultiMealTemplateOption value)
        {
            this.MultiMealTemplateChoices.Clear();
            if (value is null)
            {
                return;
            }

            for (int mealIndex = 0; mealIndex < value.Meals.Count; mealIndex++)
            {
                (string PackageTitle, string MenuText, int GuestCount, decimal? MealStandard) parsed = this.ParseMultiMealTemplateMeal(value.Meals[mealIndex], mealIndex, value);
                this.MultiMealTemplateChoices.Add(new global::TalriVel.Module.MenuAssistant.ViewModels.MultiMealTemplateChoice
                {
                    Template = value,
                    MealIndex = mealIndex,
                    PackageTitle = parsed.PackageTitle,
                    MenuText = parsed.MenuText,
                    GuestCount = parsed.GuestCount,
                    MealStandard = parsed.MealStandard,
                });
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        private void OnEditorGuestCountTextChanged(string? value)
        {
            if (this._isLoadingEditor)
            {
                return;
            }

            this.Editor.GuestCount = int.TryParse(value?.Trim(), out int guestCount) && guestCount >= 0 ? guestCount : 0;
            this.OnPropertyChanged(nameof(this.Editor));
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        private void OnEditorEscortGuestCountTextChanged(string? value)
        {
            if (this._isLoadingEditor)
            {
                return;
            }

            this.Editor.EscortGuestCount = int.TryParse(value?.Trim(), out int escortGuestCount) && escortGuestCount >= 0
                ? escortGuestCount
                : 0;
            this.UpdateEscortActivation();
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        private void OnEditorMealPriceTextChanged(string? value)
        {
            if (this._isLoadingEditor)
            {
                return;
            }

            this.EditorMealPrice = decimal.TryParse(value?.Trim(), out decimal price) && price >= 0m
                ? price
                : null;
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        private void OnSelectedTabIndexChanged(int value)
        {
            if (value != 1)
            {
                _ = this.LeaveEditorPresenceAsync();
            }

            if (this._isSyncingNavigation || value == 10)
            {
                return;
            }

            if (value == 1
                && this.SelectedNavigationItem?.Key is "SingleScheduling" or "MultiScheduling")
            {
                this.SwitchSchedulingEditor(this.SelectedNavigationItem.Key == "MultiScheduling"
                    ? TalriVel.Module.MenuAssistant.Services.MenuSchedulingEditorMode.MultiMeal
                    : TalriVel.Module.MenuAssistant.Services.MenuSchedulingEditorMode.Single);
            }

            this._isSyncingNavigation = true;
            this.SelectedNavigationItem = value == 1
                ? this.NavigationItems.FirstOrDefault(x => x.Key == (this._activeSchedulingMode == TalriVel.Module.MenuAssistant.Services.MenuSchedulingEditorMode.MultiMeal ? "MultiScheduling" : "SingleScheduling"))
                : this.NavigationItems.FirstOrDefault(x => x.TabIndex == value);
            this._isSyncingNavigation = false;

            if (value == 11)
            {
                _ = this.RefreshSyncCenterAsync();
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        private void OnEditorMealPriceChanged(decimal? value)
        {
            if (this._isLoadingEditor)
            {
                return;
            }

            if (value is null)
            {
                this.Editor.PricePerPerson = null;
                this.Editor.TotalPrice = null;
            }
            else if (this.Editor.PriceMode == TalriVel.Module.MenuAssistant.Models.PriceMode.PerPerson)
            {
                this.Editor.PricePerPerson = value;
            }
            else
            {
                this.Editor.TotalPrice = value;
            }

            this._isLoadingEditor = true;
            this.EditorMealPriceText = value?.ToString("0.##") ?? string.Empty;
            this._isLoadingEditor = false;
            this.OnPropertyChanged(nameof(this.Editor));
            this.RefreshEditorDiagnostics();
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        private void OnMenuTextChanged(string value)
        {
            if (this._isUpdatingMenuText)
            {
                return;
            }

            Replace(this.EditorDishes, global::TalriVel.Module.MenuAssistant.Services.MenuDishTextInput.Parse(value, this.EditorDishes));
            this.NormalizeDishOrder();
            this.SelectedDish = this.EditorDishes.FirstOrDefault();
            this.RefreshDishColumnDisplays(false);
            this.RestartDishNumberingTimer();
            this.OnPropertyChanged(nameof(this.EditorHeaderSeparatorWidth));
            this.RefreshEditorDiagnostics();
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        private void OnSelectedCustomerChanged(global::TalriVel.Module.MenuAssistant.Models.CustomerPreference? value)
        {
            if (this._isRestoringSchedulingEditor)
            {
                return;
            }

            if (value is not null)
            {
                this.Editor.CustomerName = value.Name;
                this.Editor.CustomerId = value.Id;
                if (!this._isLoadingEditor)
                {
                    this.Editor.InternalNotes = value.Notes;
                }
            }
            else if (!this._isLoadingEditor)
            {
                this.Editor.CustomerName = string.Empty;
                this.Editor.CustomerId = null;
            }

            if (!this._isLoadingEditor)
            {
                this.RefreshMenuTextRemark();
            }

            this.UpdateSelectedCustomerNotes();
            this.OnPropertyChanged(nameof(this.Editor));
            _ = this.LoadPreviousCustomerMenusAsync(value?.Name);
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        private void OnCustomerSearchKeywordChanged(string value)
        {
            this.QueueCustomerSearch();
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        private void OnSelectedMenuTypeChanged(global::TalriVel.Module.MenuAssistant.Models.MenuType value)
        {
            this.Editor.MenuType = value;
            if (this.IsMultiMealMode && !this._isLoadingEditor && !this._isRestoringSchedulingEditor && !this._isApplyingRecognizedMenuType)
            {
                this._isMultiMealMenuTypeManuallySelected = true;
            }
            this.NotifyEditorModeChanged();
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        private void OnRecognizedMenuTypeChanged(global::TalriVel.Module.MenuAssistant.Models.MenuType value)
        {
            this.OnPropertyChanged(nameof(this.RecognizedMenuTypeName));
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        private void OnSelectedImportSheetChanged(global::TalriVel.Module.MenuAssistant.Models.ExcelSheetInfo? value)
        {
            if (value is not null)
            {
                if (!string.IsNullOrWhiteSpace(this._activeImportSourcePath))
                {
                    _ = this.BuildEditableImportCandidatesAsync(this._activeImportSourcePath);
                }
                else
                {
                    _ = this.PreviewImportAsync();
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        private void OnMenuLibrarySearchKeywordChanged(string value)
        {
            this.RefreshVisibleMenuLibrary();
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        private void OnPastedMenuReferenceTextChanged(string? value)
        {
            this.OnPropertyChanged(nameof(this.PreviousMenuReferenceText));
            this.OnPropertyChanged(nameof(this.HasPreviousMenuReference));
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        private void OnMenuLibraryDateChanged(global::System.DateTime? value)
        {
            this.RefreshVisibleMenuLibrary();
        }
        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        private void OnMenuLibraryGuestMinimumTextChanged(string? value)
        {
            this.RefreshVisibleMenuLibrary();
        }
    }
}
