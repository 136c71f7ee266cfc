/*
 * Reads the saved configuration, or a new one, and writes it back.
 */
using Fenster.Models;

namespace Fenster.Services;

public interface IAppConfigurationService
{
    AppConfigurationModel LoadOrCreate();

    void Save(AppConfigurationModel configuration);
}
