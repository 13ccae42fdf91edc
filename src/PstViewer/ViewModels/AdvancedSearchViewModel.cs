/*
 * Drives the advanced search dialog by turning the bound text, category and date fields into one
 * SearchCriteria for CaseWorkspaceService. The matches replace the Results list. A chosen result
 * is handed to the MainViewModel passed in, which moves the explorer to it. A failed search puts
 * its message in Summary rather than opening a dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PstViewer.Application;
using PstViewer.Domain;

namespace PstViewer.ViewModels
{
    /// <summary>
    /// Searches the open case by text, category and dates; a chosen result is shown in the
    /// explorer.
    /// </summary>
    public sealed partial class AdvancedSearchViewModel : ObservableObject
    {
        private readonly CaseWorkspaceService _cases;
        private readonly MainViewModel _main;

        [ObservableProperty]
        private string _searchText;

        [ObservableProperty]
        private string _category = string.Empty;

        [ObservableProperty]
        private DateTime? _fromDate;

        [ObservableProperty]
        private DateTime? _toDate;

        [ObservableProperty]
        private MessageRecord _selectedSearchResult;

        [ObservableProperty]
        private string _summary;

        public AdvancedSearchViewModel(CaseWorkspaceService cases, MainViewModel main)
        {
            _cases = cases;
            _main = main;
        }

        /// <summary>
        /// The empty first entry means any category, and Search turns it into a null Category.
        /// </summary>
        public IReadOnlyList<string> Categories { get; } = new[] { string.Empty, "Email", "Calendar", "Contact", "Journal", "Note", "Task", "Other" };
        public ObservableCollection<MessageRecord> Results { get; } = new ObservableCollection<MessageRecord>();

        /// <summary>
        /// The dates are whole local days: the end date includes its day.
        /// </summary>
        [RelayCommand]
        private void Search()
        {
            try
            {
                // For a FromDate and ToDate of 3 March, the range runs from local midnight on 3
                // March to 23:59:59.9999999 local that day, both converted to UTC. At most 5000
                // matches come back.
                var results = _cases.SearchMessages(new SearchCriteria
                {
                    Text = SearchText,
                    Category = string.IsNullOrEmpty(Category) ? null : Category,
                    FromUtc = FromDate?.Date.ToUniversalTime(),
                    ToUtc = ToDate?.Date.AddDays(1).AddTicks(-1).ToUniversalTime(),
                    Limit = 5000
                });
                // The search is recorded with its hit count before the list is refilled.
                _cases.RecordUserSearch(results.Count);
                Results.Clear();
                foreach (var result in results)
                    Results.Add(result);
                Summary = results.Count + " result(s).";
            }
            catch (Exception exception)
            {
                // On failure the previous results stay in the list and only the summary changes.
                Summary = exception.Message;
            }
        }

        [RelayCommand]
        private void NavigateToResult()
        {
            if (SelectedSearchResult != null)
                _main.NavigateToMessage(SelectedSearchResult);
        }
    }
}
