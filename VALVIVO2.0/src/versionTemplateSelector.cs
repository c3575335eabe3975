/*
 * Picks a row template for a version list from each RowData's state, testing conditions in a fixed
 * order so the first match wins; items of any other type fall back to the base selector.
 */
using System.Windows.Controls;
using System.Windows;
using static System.Net.WebRequestMethods;
using RowData = MelmeDex.CustomRowData;

namespace VALVIVO2._0;

public class VersionTemplateSelector : DataTemplateSelector {
    public DataTemplate ProgressBarTemplate { get; set; }
    public DataTemplate UpToDateTemplate { get; set; }
    public DataTemplate IsDownloadedTemplate { get; set; }
    public DataTemplate IsInstallingTemplate { get; set; }
    public DataTemplate IsFailedTemplate { get; set; }

    public override DataTemplate SelectTemplate(object item, DependencyObject container) {
        if (item is RowData rowData) {
            // Equal versions count as up to date only while nothing is downloaded or installing;
            // for example, equal versions with IsInstalling true fall through to
            // IsInstallingTemplate.
            if (rowData.CurrentVersion == rowData.AvailableVersion && !rowData.IsDownloaded && !rowData.IsInstalling) return UpToDateTemplate;
            if (rowData.IsDownloaded && !rowData.IsInstalling) return IsDownloadedTemplate;
            if (rowData.IsInstalling) return IsInstallingTemplate;
            if (rowData.IsFailed) return IsFailedTemplate;
            return ProgressBarTemplate;
        }
        return base.SelectTemplate(item, container);
    } 
}
