/*
 * Fetches the locations catalog off the UI thread and applies it on the UI thread. Run calls the
 * API with the session token, then marshals back through OnUi. There it clears the in-flight flag,
 * logs any failure, and asks the catalog schedule whether the response still matches the current
 * token before applying it.
 */
using System;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    partial class MainForm
    {
        // Фоновый запрос каталога локаций; ответ применяется в UI-потоке.
        private sealed class LocationsFetchJob
        {
            public LocationsApi api;
            public string token;
            public MainForm owner;
            public string source;

            internal void Run(object state)
            {
                LocationsCatalog catalog = null;
                string body = null;
                Exception failure = null;
                try
                {
                    catalog = api.Fetch(token, ref body);
                }
                catch (Exception error)
                {
                    failure = error;
                }
                owner.OnUi(new MethodInvoker(delegate()
                {
                    // Cleared first, so the next fetch is allowed on every path: failure, stale
                    // token or success.
                    owner._locCatalogFetching = false;
                    if (failure != null)
                    {
                        AppLog.Write("locations fail " + failure.GetType().Name + " src=" + source);
                        return;
                    }
                    // A response for a token that no longer matches is discarded, and a fresh
                    // fetch starts instead.
                    if (!owner._locCatalogSchedule.Accept(token, owner.CachedToken(), DateTime.UtcNow))
                    {
                        AppLog.Write("locations ответ под прежнюю сессию — перечитываю src=" + source);
                        owner.RefreshLocationsAsync("сессия", false);
                        return;
                    }
                    owner.ApplyLocationsCatalog(catalog, body, source);
                }));
            }
        }
    }
}
