/*
 * Maps HTTP routes to handlers: a few plain pages (home, database check, a test exception and log
 * downloads), plus many endpoints under a common API prefix. Each API handler either binds a JSON
 * request body or reads typed route segments, then hands the values to a static manager from the
 * business-logic layer and awaits it. Read handlers return the manager's result, and write
 * handlers return nothing after awaiting it. Most write handlers also pass the caller's identity
 * name, cut to 50 characters, so the manager receives who made the change. All routes are
 * registered in the constructor, so a route only exists if it is added there.
 */
using System.Linq;
using System.Reflection;
using Nancy;
using Nancy.Extensions;
using Nancy.Responses.Negotiation;
using ZenviVik.BusinessLogic;
using ZenviVik.Extensions;
using ZenviVik.Models;

namespace ZenviVik
{
/// <summary>
/// NancyFX routes definition module.
///
/// <para>
/// Routes are described inside this <c>NancyModule</c> subclass, but may handle their requests by calling code that
/// is completely unrelated to Nancy.
/// </para>
/// </summary>
public sealed class NrwNancyModule : NancyModule
{
    /// <summary>
    /// Static logger shared by every instance of the module; in this class it only records that the
    /// constructor ran.
    /// </summary>
    private static readonly NLog.Logger MyLogger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Assembly version, shown on the home page.
    /// </summary>
    internal static readonly System.Version ServerVersion = Assembly.GetExecutingAssembly().GetName().Version;

    /// <summary>
    /// IdentityName property, to make it easier to write prettier controller handlers.
    /// </summary>
    private string IdentityName
    {
        // Computed on each access from the current request context, so it reflects whichever user
        // Nancy has attached to this request.
        get
        {
            // Each null-conditional step falls back to an empty string, so an anonymous request
            // with no user, identity or name yields "" rather than throwing.
            var name = this.Context.CurrentUser?.Identity?.Name ?? "";
            // Caps the name at 50 characters. Math.Min keeps Substring in range for shorter names:
            // a 60-character name becomes its first 50, a 12-character name is returned whole, and
            // "" stays "".
            return name.Substring(0, System.Math.Min(name.Length, 50));
        }
    }

    /// <summary>
    /// Register all routes for HTTP methods.
    /// </summary>
    public NrwNancyModule()
    {
        // Logged each time the constructor runs, which is also when all routes below are
        // registered.
        MyLogger.Info("Initialize NrwNancyModule");

        // HOME
        this.Get("/", _ =>
        {
            // The explicit text/html content type makes a browser render the page markup instead
            // of showing it as plain text.
            var response = Response.AsText(HomePageContents(), "text/html");
            return response;
        });

        // DATABASE
        this.Get("/check-database-connection", _ =>
        {
            // Whatever text the checker returns is also sent as text/html, so any markup it
            // contains is rendered.
            var text = DatabaseConnectionChecker.Get();
            var response = Response.AsText(text, "text/html");
            return response;
        });

        // LOG
        this.Get("/test-exception", _ => throw new System.ApplicationException("Test Exception"));
        // The int constraint means only a numeric segment matches this route, and the dynamic
        // param.seq is handed straight to the downloader.
        this.Get("/logfile/{seq:int}/download", param => LogfileDownloader.Zipped(param.seq));
        // With no sequence segment in the path, int.MinValue is passed in its place. What the
        // downloader does with that value is decided inside LogfileDownloader.
        this.Get("/logfile/download", param => LogfileDownloader.Zipped(int.MinValue));




        // Activiteiten afdeling
        this.Get(this.Path("activiteiten-afdeling"), async _ =>
        {
            // This GET handler reads its filter from a JSON request body, not from the query
            // string, so clients must send a body even on GET. ConfigureAwait(false) lets the rest
            // of the handler run on any thread.
            var input = this.BindFromJsonBody<GetActiviteitenAfdelingInputModel>();
            return await ActiviteitenAfdelingManager.Get(input).ConfigureAwait(false);
        });


        // Activiteiten individueel
        this.Get(this.Path("activiteiten-individueel"), async _ =>
        {
            // Same GET-with-body pattern as the department activities route, just with the
            // individual-activities input model and manager.
            var input = this.BindFromJsonBody<GetActiviteitenIndividueelInputModel>();
            return await ActiviteitenIndividueelManager.Get(input).ConfigureAwait(false);
        });

        // The same path serves reads through GET and saves through POST; the HTTP method alone
        // picks the handler.
        this.Post(this.Path("activiteiten-individueel"), async _ =>
        {
            // Saved rows arrive as a list of string arrays, one array per row. How the cells are
            // positioned and interpreted is left to the manager.
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            // The truncated identity name goes along with the rows so the manager knows which user
            // saved them.
            await ActiviteitenIndividueelManager.Post(savedRows, this.IdentityName).ConfigureAwait(false);
        });


        // Afdelingen
        this.Get(this.Path("afdelingen"), async _ => await AfdelingManager.Get().ConfigureAwait(false));

        // Deletes, inserts and updates for departments each have their own POST path, unlike the
        // single-path GET/POST pairs further down.
        this.Post(this.Path("afdelingen-delete"), async _ =>
        {
            // The extension binds the request body into the set of selected ids that the manager
            // deletes.
            var selectedIds = this.BindIdsFromJsonBody();
            await AfdelingManager.Delete(selectedIds).ConfigureAwait(false);
        });

        this.Post(this.Path("afdelingen-insert"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            await AfdelingManager.Insert(savedRows, this.IdentityName).ConfigureAwait(false);
        });

        // Update takes the same row shape as insert. Only the path, and so the manager method,
        // tells the two apart.
        this.Post(this.Path("afdelingen-update"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            await AfdelingManager.Update(savedRows, this.IdentityName).ConfigureAwait(false);
        });

        // Lookup of departments filtered by a sector, with the filter passed in the JSON body.
        this.Get(this.Path("afdelingen-voor-sector"), async _ =>
        {
            var input = this.BindFromJsonBody<GetAfdelingenVoorSectorInputModel>();
            return await AfdelingManager.GetAfdelingenVoorSector(input).ConfigureAwait(false);
        });


        // Boekingslijst
        this.Get(this.Path("boekingslijst"), async _ =>
        {
            var input = this.BindFromJsonBody<GetBoekingslijstInputModel>();
            return await BoekingslijstManager.Get(input).ConfigureAwait(false);
        });


        // Businessunits
        this.Get(this.Path("businessunits"), async _ => await BusinessunitManager.Get().ConfigureAwait(false));

        this.Post(this.Path("businessunits-delete"), async _ =>
        {
            var selectedIds = this.BindIdsFromJsonBody();
            await BusinessunitManager.Delete(selectedIds).ConfigureAwait(false);
        });

        this.Post(this.Path("businessunits-insert"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            await BusinessunitManager.Insert(savedRows, this.IdentityName).ConfigureAwait(false);
        });

        // A separate read from the listing above it, served by the manager's Select method.
        this.Get(this.Path("businessunits-select"), async _ => await BusinessunitManager.Select().ConfigureAwait(false));

        this.Post(this.Path("businessunits-update"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            await BusinessunitManager.Update(savedRows, this.IdentityName).ConfigureAwait(false);
        });

        // Dag blokkering
        this.Get(this.Path("dag-blokkering"), async _ =>
        {
            var input = this.BindFromJsonBody<GetDagBlokkeringInputModel>();
            return await DagBlokkeringManager.Get(input).ConfigureAwait(false);
        });


        // Hoofd-Activiteiten
        this.Get(this.Path("hoofdactiviteiten"), async _ => await HoofdactiviteitenManager.Get().ConfigureAwait(false));


        // ImportKostenplaatsen
        this.Get(this.Path("importkostenplaatsen"), async _ => await ImportkostenplaatsManager.Get().ConfigureAwait(false));

        // Import cost centres follow the same delete, insert and update triple as departments and
        // business units.
        this.Post(this.Path("importkostenplaatsen-delete"), async _ =>
        {
            var selectedIds = this.BindIdsFromJsonBody();
            await ImportkostenplaatsManager.Delete(selectedIds).ConfigureAwait(false);
        });

        this.Post(this.Path("importkostenplaatsen-insert"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            await ImportkostenplaatsManager.Insert(savedRows, this.IdentityName).ConfigureAwait(false);
        });

        this.Post(this.Path("importkostenplaatsen-update"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            await ImportkostenplaatsManager.Update(savedRows, this.IdentityName).ConfigureAwait(false);
        });


        // Lijnen
        this.Get(this.Path("lijnen"), async _ =>
        {
            var input = this.BindFromJsonBody<GetLijnenInputModel>();
            return await LijnenManager.Get(input).ConfigureAwait(false);
        });

        // Line saves share the "lijnen" path with the read above it.
        this.Post(this.Path("lijnen"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            await LijnenManager.Post(savedRows, this.IdentityName).ConfigureAwait(false);
        });


        // Orderlijnplanning
        this.Get(this.Path("orderlijnplanning"), async _ =>
        {
            var input = this.BindFromJsonBody<GetOrderlijnplanningInputModel>();
            return await OrderlijnplanningManager.Get(input).ConfigureAwait(false);
        });

        this.Post(this.Path("orderlijnplanning"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            await OrderlijnplanningManager.Post(savedRows, this.IdentityName).ConfigureAwait(false);
        });


        // Orderregistratie
        this.Get(this.Path("orderregistratie-orders"), async _ =>
        {
            var input = this.BindFromJsonBody<GetOrderregistratieInputModel>();
            return await OrderregistratieManager.Get(input).ConfigureAwait(false);
        });

        this.Post(this.Path("orderregistratie-orders"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            await OrderregistratieManager.Post(savedRows, this.IdentityName).ConfigureAwait(false);
        });


        // Orders
        this.Get(this.Path("orders"), async _ =>
        {
            var input = this.BindFromJsonBody<GetOrdersInputModel>();
            return await OrderManager.Get(input).ConfigureAwait(false);
        });

        this.Post(this.Path("orders"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            await OrderManager.Post(savedRows, this.IdentityName).ConfigureAwait(false);
        });

        // A separate manager serves this read, even though its path shares the orders prefix.
        this.Get(this.Path("orders-beschikbare-uren"), async _ =>
        {
            var input = this.BindFromJsonBody<GetOrdersBeschikbareUrenInputModel>();
            return await OrdersBeschikbareUrenManager.Get(input).ConfigureAwait(false);
        });


        // PeriodeBlokkering
        this.Get(this.Path("periode-blokkering"), async _ =>
        {
            var input = this.BindFromJsonBody<GetPeriodeBlokkeringInputModel>();
            return await PeriodeBlokkeringManager.Get(input).ConfigureAwait(false);
        });

        // Blocking and unblocking use two different paths but both call
        // PeriodeBlokkeringManager.Post. The overload is chosen by the bound input model's type.
        this.Post(this.Path("periode-blokkeren"), async _ =>
        {
            var input = this.BindFromJsonBody<PostPeriodeBlokkerenInputModel>();
            await PeriodeBlokkeringManager.Post(input, this.IdentityName).ConfigureAwait(false);
        });

        this.Post(this.Path("periode-deblokkeren"), async _ =>
        {
            // Unlike the blocking call, this overload gets no identity name.
            var input = this.BindFromJsonBody<PostPeriodeDeblokkerenInputModel>();
            await PeriodeBlokkeringManager.Post(input).ConfigureAwait(false);
        });

        this.Get(this.Path("pauzeplanner"), async _ =>
        {
            var input = this.BindFromJsonBody<GetPauzeplannerInputModel>();
            return await PauzeplannerManager.Get(input).ConfigureAwait(false);
        });

        this.Post(this.Path("pauzeplanner"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            await PauzeplannerManager.Post(savedRows, this.IdentityName).ConfigureAwait(false);
        });


        // Personeel
        this.Get(this.Path("personeel"), async _ =>
        {
            var input = this.BindFromJsonBody<GetPersoneelInputModel>();
            return await PersoneelManager.Get(input).ConfigureAwait(false);
        });

        this.Post(this.Path("personeel"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            await PersoneelManager.Post(savedRows, this.IdentityName).ConfigureAwait(false);
        });

        // Second read from the same manager, using its own lookup input model.
        this.Get(this.Path("personeel-lookup"), async _ =>
        {
            var input = this.BindFromJsonBody<GetPersoneelLookupInputModel>();
            return await PersoneelManager.GetLookup(input).ConfigureAwait(false);
        });


        // Personeelsactiviteiten
        this.Get(this.Path("personeelsactiviteiten/{groep}"), async param => await PersoneelsactiviteitenManager.Get(param.groep).ConfigureAwait(false));

        // Personnel activities follow the same delete, insert and update triple as the other
        // master-data tables.
        this.Post(this.Path("personeelsactiviteiten-delete"), async _ =>
        {
            var selectedIds = this.BindIdsFromJsonBody();
            await PersoneelsactiviteitenManager.Delete(selectedIds).ConfigureAwait(false);
        });

        this.Post(this.Path("personeelsactiviteiten-insert"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            await PersoneelsactiviteitenManager.Insert(savedRows, this.IdentityName).ConfigureAwait(false);
        });

        this.Post(this.Path("personeelsactiviteiten-update"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            await PersoneelsactiviteitenManager.Update(savedRows, this.IdentityName).ConfigureAwait(false);
        });

        // Activities filtered by a main activity, with the filter taken from the JSON body.
        this.Get(this.Path("personeelsactiviteiten-voor-hoofdactiviteit"), async _ =>
        {
            var input = this.BindFromJsonBody<GetActiviteitenVoorHoofdactiviteitInputModel>();
            return await PersoneelsactiviteitenManager.GetVoorHoofdactiviteit(input).ConfigureAwait(false);
        });


        // Sectoren
        this.Get(this.Path("sectoren"), async _ => await SectorManager.Get().ConfigureAwait(false));

        this.Post(this.Path("sectoren-delete"), async _ =>
        {
            var selectedIds = this.BindIdsFromJsonBody();
            await SectorManager.Delete(selectedIds).ConfigureAwait(false);
        });

        this.Post(this.Path("sectoren-insert"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            await SectorManager.Insert(savedRows, this.IdentityName).ConfigureAwait(false);
        });

        this.Post(this.Path("sectoren-update"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            await SectorManager.Update(savedRows, this.IdentityName).ConfigureAwait(false);
        });

        // Sectors filtered by business unit, with the filter taken from the JSON body.
        this.Get(this.Path("sectoren-voor-businessunit"), async _ =>
        {
            var input = this.BindFromJsonBody<GetSectorenVoorBusinessunitInputModel>();
            return await SectorManager.GetSectorenVoorBusinessunit(input).ConfigureAwait(false);
        });

        // Stilstand Administratie
        this.Get(this.Path("stilstand-administratie"), async _ =>
        {
            var input = this.BindFromJsonBody<GetStilstandAdministratieInputModel>();
            return await StilstandAdministratieManager.Get(input).ConfigureAwait(false);
        });

        this.Post(this.Path("stilstand-administratie"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            await StilstandAdministratieManager.Post(savedRows, this.IdentityName).ConfigureAwait(false);
        });


        // Stilstand Uursoorten
        this.Get(this.Path("stilstand-uursoorten"), async _ => await StilstandUursoortenManager.Get().ConfigureAwait(false));


        // Personeelskwartieren
        this.Post(this.Path("personeelskwartieren-normalize/{afdeling:int}/{datum:datetime(yyyy-MM-dd)}"),
            param =>
            {
                // The handler is not async and returns the manager's result directly. The route
                // constraints only let through an integer department and a date in yyyy-MM-dd
                // format, so a non-matching path never reaches this code.
                var response = PersoneelskwartierenManager.Normalize(param.afdeling, param.datum);
                return response;
            });


        // RoosterAfdeling
        this.Get(this.Path("rooster-afdeling"), async _ =>
        {
            var input = this.BindFromJsonBody<GetRoosterAfdelingInputModel>();
            return await RoosterAfdelingManager.Get(input).ConfigureAwait(false);
        });

        this.Post(this.Path("rooster-afdeling"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            // Saves roster rows with the caller's identity, in the same pattern as the other
            // row-based POSTs.
            await RoosterAfdelingManager.Post(savedRows, this.IdentityName).ConfigureAwait(false);
        });


        // UrenVolgensRooster
        this.Get(this.Path("uren-volgens-rooster"), async _ =>
        {
            var input = this.BindFromJsonBody<GetUrenVolgensRoosterInputModel>();
            return await UrenVolgensRoosterManager.Get(input).ConfigureAwait(false);
        });

        // Urenplanning
        this.Get(this.Path("urenplanning"), async _ =>
        {
            var input = this.BindFromJsonBody<GetUrenplanningInputModel>();
            return await UrenplanningManager.Get(input).ConfigureAwait(false);
        });

        this.Post(this.Path("urenplanning"), async _ =>
        {
            var savedRows = this.BindFromJsonBody<System.Collections.Generic.IList<string[]>>();
            // This save is the only row-based POST here that does not pass IdentityName, so the
            // manager gets no user for it.
            await UrenplanningManager.Post(savedRows).ConfigureAwait(false);
        });

        this.Get(this.Path("urenplanning-lijnen"), async _ =>
        {
            // Reuses the urenplanning input model but calls the manager's lines-specific read.
            var input = this.BindFromJsonBody<GetUrenplanningInputModel>();
            return await UrenplanningManager.GetLijnen(input).ConfigureAwait(false);
        });

        // Lijnevaluatie
        this.Get(this.Path("wte-evaluatie"), async _ =>
        {
            // The path says evaluation but the handler calls WteInputManager.Get with a body-bound
            // model.
            var input = this.BindFromJsonBody<GetWteInputModel>();
            return await WteInputManager.Get(input).ConfigureAwait(false);
        });


        // Unlike the body-bound routes, all three inputs come from typed path segments. For
        // example, /api/v1/wte-evaluatie/input/7/2024-01-01/2024-01-31 passes 7 and the two dates
        // to GetInput.
        this.Get(this.Path("wte-evaluatie/input/{afdeling:int}/{datumVan:datetime(yyyy-MM-dd)}/{datumTot:datetime(yyyy-MM-dd)}"),
            async param => await WteInputManager.GetInput(param.afdeling, param.datumVan, param.datumTot).ConfigureAwait(false));
    }

    /// <summary>
    /// Home Page
    /// </summary>
    /// <returns></returns>
    private static string HomePageContents()
    {
        // Verbatim interpolated string: doubled quotes produce literal quotes, and doubled braces
        // produce the literal braces of the JSON sample. The host shown is the first configured
        // host name, or localhost when there is none.
        return $@"<html>
<head><title>{Program.ServiceName}</title></head>
<body style=""margin:0;"">
<p style=""background-color:#cde;border-bottom:1px solid #ccc;font-family:Georgia,serif;margin:0 auto 2rem;padding:2rem;text-align:center;"">
{Program.ServiceDescription}<br />
<em>v{ServerVersion}</em>
</p>
<p style=""font-family:Georgia,serif;margin:1rem auto;width:30rem;"">
Client configuration in <code style=""background-color:#eee;font:85% Consolas,monospace;"">%HOMEDRIVE%%HOMEPATH%\nrw-api-host.json</code>:
</p>
<pre style=""background-color:#eee;border:1px solid #ccc;font-family:Consolas,monospace;margin:auto;padding:1rem;width:28rem;"">{{
  ""protocol"": ""https"",
  ""host"": ""{Program.AllHostNames.FirstOrDefault() ?? "localhost"}"",
  ""port"": {Program.Port}
}}</pre>
</body>
</html>";
    }

    /// <summary>
    /// Adds the versioned prefix in one place for all API routes, for example "afdelingen" becomes
    /// "/api/v1/afdelingen". The home, database and log routes skip it and stay at the root.
    /// </summary>
    private string Path(string s)
    {
        return "/api/v1/" + s;
    }
}

}
