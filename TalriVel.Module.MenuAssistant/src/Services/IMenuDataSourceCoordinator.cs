/*
 * Exposes the current data source mode, API address, last sync time and sync status. It also loads
 * and saves settings and tests a given address.
 */
using System;
using System.Threading.Tasks;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public interface IMenuDataSourceCoordinator
{
    MenuDataSourceMode Mode { get; }
    string ApiAddress { get; }
    DateTime? LastSyncAt { get; }
    string SyncStatus { get; }
    Task<MenuDataSourceSettings> GetSettingsAsync();
    Task SaveSettingsAsync(MenuDataSourceMode mode, string apiAddress);
    Task<MenuServerConnectionResult> TestConnectionAsync(string apiAddress);
}
