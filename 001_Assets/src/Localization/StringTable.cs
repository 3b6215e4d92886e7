// Strings of the scripts, moved out of them into this table (the original was lost; values worked out from each use).
namespace Localization
{
    public static class StringTable
    {
        // MenuScript.cs
        public static string bn() => "/Piles";
        public static string dno() => "Main";
        public static string dnp() => "/Projects";
        public static string dnq() => "/Projects";
        public static string dnr() => "/ProjectsDXF";
        public static string dns() => "/ProjectsDXF";
        public static string dnt() => "/DXF";
        public static string dnu() => "/DXF";
        public static string dnv() => "/Data";
        public static string dnw() => "/Data";
        public static string dnx() => "/Data2";
        public static string dny() => "/Data2";
        public static string dnz() => "/Reports";
        public static string doa() => "/Reports";
        public static string dob() => "/Screenshots";
        public static string doc() => "/Screenshots";
        public static string dod() => "/Backups";
        public static string doe() => "/Backups";
        public static string dof() => "/Допустимые Karta";
        public static string dog() => "/Допустимые Karta";
        public static string doh() => "/Выбранный Karta";
        public static string doi() => "/Выбранный Karta";
        public static string doj() => "/Logs";
        public static string dok() => "/Logs";
        public static string dol() => "/Cache";
        public static string dom() => "/Cache";
        public static string don() => "https://femnet.ru/help";
        public static string doo() => "https://femnet.ru/en/help";
        public static string dop() => "Settings";
        public static string doq() => "UiState.json";
        public static string dor() => "BIM";
        public static string dos() => "https://www.youtube.com/@femnet";
        public static string dot() => "Level";
        public static string dou() => "/Models";
        public static string dov() => "/Meshes";
        public static string dow() => "/Slabs";
        public static string dox() => "/Pylons";
        public static string doy() => "/Loads";
        public static string doz() => "/Rebar";
        public static string dpa() => "/Temp";
        public static string dpb() => "Menu";
        public static string dpc() => "/SaveIndexStr.work";
        public static string dpd() => "https://femnet.ru/docs";
        public static string dpe() => "https://femnet.ru/en/docs";
        public static string dpf() => "Menu";
        public static string dpg() => "Game";
        public static string dph() => "/SaveIndexStr.work";
        public static string dpi() => "https://femnet.ru/news";
        public static string dpj() => "https://femnet.ru/en/news";
        public static string dpk() => "https://t.me/femnet";
        public static string dpl() => "https://www.linkedin.com/company/femnet";
        public static string dpm() => "/SaveIndexStr.work";
        public static string dpn() => "https://femnet.ru/faq";
        public static string dpo() => "https://femnet.ru/en/faq";
        public static string dpp() => "/Levels";
        public static string dpq() => "/Levels";
        public static string dpr() => "/Floors";
        public static string dps() => "/Floors";
        public static string dpt() => "/Sections";
        public static string dpu() => "/Sections";
        public static string dpv() => "/Axes";
        public static string dpw() => "/Axes";
        public static string dpx() => "/Grids";
        public static string dpy() => "/Grids";
        public static string dpz() => "/Plans";
        public static string dqa() => "/Plans";
        public static string dqb() => "/Elevations";
        public static string dqc() => "/Elevations";
        public static string dqd() => "/Foundations";
        public static string dqe() => "/Foundations";
        public static string dqf() => "/Roofs";
        public static string dqg() => "/Roofs";
        public static string dqh() => "/Stairs";
        public static string dqi() => "/Stairs";
        public static string dqj() => "/Openings";
        public static string dqk() => "/Openings";
        public static string dql() => "/Columns";
        public static string dqm() => "/Columns";
        public static string dqn() => "/Assets";
        public static string dqo() => "/Assets";
        public static string dqp() => "/Textures";
        public static string dqq() => "/Textures";
        public static string dqr() => "/Materials";
        public static string dqs() => "/Materials";
        public static string dqt() => "/Palettes";
        public static string dqu() => "/Palettes";
        public static string dqv() => "/Shaders";
        public static string dqw() => "/Shaders";
        public static string dqx() => "/Images";
        public static string dqy() => "/Images";
        public static string dqz() => "/Fonts";
        public static string dra() => "/Fonts";
        public static string drb() => "/Icons";
        public static string drc() => "/Icons";
        public static string drd() => "/Prefabs";
        public static string dre() => "/Prefabs";
        public static string drf() => "/Templates";
        public static string drg() => "/Templates";
        public static string drh() => "/Weights";
        public static string dri() => "/Weights";
        public static string drj() => "/Networks";
        public static string drk() => "/Networks";
        public static string drl() => "/SaveIndexStr.work";
        public static string drm() => "https://femnet.ru/contacts";
        public static string drn() => "https://femnet.ru/en/contacts";
        public static string he() => "/SaveIndexStr.work";
        public static string jd() => "/Walls";
        public static string jx() => "/Slabs";
        public static string qe() => "/Export";
        public static string ra() => "/ModelsFEM";
        public static string xe() => "/Import";

        // LanguageController.cs
        public static string dsn() => "Серийный номер";
        public static string dso() => "Serial number";
        public static string dsp() => "Лицензия";
        public static string dsq() => "License";
        public static string dsr() => "Версия программы";
        public static string dss() => "Edition";
        public static string dst() => "Инфо не найденого";
        public static string dsu() => "Info not found";
        public static string dsv() => "/SaveIndexStr.work";
        public static string dsw() => "/SaveIndexStr.work";

        // WelcomeScreen.cs
        public static string ffe() => "English";
        public static string fff() => "ru";
        public static string ffg() => "English";
        public static string ffi() => "English";
        public static string ffj() => "ru";
        public static string ffk() => "ru";
        public static string ffl() => "English";
        public static string ffn() => "ru";

        // SceneCamera.cs
        public static string dng() => "FPS: ";

        // ChangeGraphicsDevice.cs
        public static string eqq() => "-force-opengl";
        public static string eqr() => "-force-glcore";
        public static string eqw() => "Текущий графический API: {0}{1}";
        public static string esa() => "RestartWithArgs: не найден исполняемый файл игры: '";
        public static string esb() => "'";
        public static string esc() => "Не удалось найти исполняемый файл игры. Запусти её вручную.";
        public static string esd() => "RestartWithArgs: перезапуск ";
        public static string ese() => " с аргументами: ";
        public static string esn() => "Vulkan";
        public static string eso() => "DirectX 12";
        public static string esp() => "DirectX 11";
        public static string est() => "Этот графический API уже используется.";
        public static string hf() => "";

        // ShowImages.cs
        public static string b() => "Images/Image1.png";
        public static string c() => "Images/Image2.png";
        public static string d() => "Images/Image3.png";
        public static string e() => "Images/Image4.png";
        public static string f() => "Images/Image5.png";

        // RatePanelController.cs
        public static string dro() => "https://femnet.ru/help";
        public static string drp() => "https://femnet.ru/en/help";
        public static string drq() => "https://femnet.ru/review";
        public static string drr() => "/RateCounter.work";
        public static string drs() => "/RateCounter.work";
        public static string drt() => "/RateCounter.work";
        public static string dru() => "/RateCounter.work";
        public static string drv() => "/RateCounter.work";
        public static string drw() => "/RateCounter.work";
        public static string drx() => "/RateCounter.work";
        public static string dry() => "/RateCounter.work";
        public static string drz() => "https://femnet.ru/review";
        public static string dsa() => "https://femnet.ru/support";
        public static string dsb() => "/RateCounter.work";
        public static string dsc() => "/RateCounter.work";
        public static string dsd() => "/RateCounter.work";
        public static string dse() => "/RateCounter.work";
        public static string dsf() => "/RateCounter.work";
        public static string dsg() => "/RateCounter.work";
        public static string dsh() => "/RateCounter.work";
        public static string dsi() => "/RateCounter.work";
        public static string dsj() => "/RateCounter.work";

        // SettingsPanel.cs
        public static string mt() => "/Settings.work";

        // CS_PropertyHandling.cs
        public static string bet() => "\n";
        public static string fci() => "SaveUI: inputFields[{0}] is null - adding an empty string.";
        public static string fcj() => "Exception processing inputFields[{0}]: {1}";
        public static string fcm() => "UI state saved to ";
        public static string fcn() => "SaveUI failed: {0}";
        public static string fco() => "No saved UI state at ";
        public static string fcp() => "Loaded UI state from ";
        public static string fcq() => "Failed to parse the saved UI state.";
        public static string fcr() => "Failed to apply inputFields[{0}]: {1}";
        public static string fcs() => "Failed to apply dropdowns[{0}]: {1}";
        public static string fct() => "Loading the UI state failed: {0}";
        public static string fcu() => "inputFields[{0}] is null.";
        public static string fcv() => "inputFields[{0}] error: {1}";
        public static string fcw() => "dropdowns[{0}] is null.";
        public static string fcx() => "dropdowns[{0}] error: {1}";
        public static string fcy() => "UI saved: ";
        public static string fcz() => "\n";
        public static string fda() => "UI save failed: {0}";
        public static string fdb() => "SaveUiVerbose: inputFields[{0}] is null - saving an empty string.";
        public static string fdc() => "SaveUiVerbose: exception reading inputFields[{0}]: {1}";
        public static string fdd() => "SaveUiVerbose: dropdowns[{0}] is null - saving 0.";
        public static string fde() => "SaveUiVerbose: exception reading dropdowns[{0}]: {1}";
        public static string fdf() => "SaveUiVerbose: UI state saved to ";
        public static string fdg() => "\nContent:\n";
        public static string fdh() => "SaveUiVerbose: saving the UI state failed: {0}";
        public static string fdr() => "SaveUiDetailed: input field #{0} is missing; an empty value is stored.";
        public static string fds() => "SaveUiDetailed: input field #{0} could not be read: {1}";
        public static string fdt() => "SaveUiDetailed: dropdown #{0} is missing; value 0 is stored.";
        public static string fdu() => "SaveUiDetailed: dropdown #{0} could not be read: {1}";
        public static string fdv() => "SaveUiDetailed: UI state written to file ";
        public static string fdw() => "\nJSON:\n";
        public static string fdx() => "SaveUiDetailed: the UI state could not be written: {0}";

        // QuaveZoUserLogger.cs
        public static string fba() => "Unknown";
        public static string fbe() => "arc";
        public static string fbf() => "amd";
        public static string fbg() => "advanced micro devices";
        public static string fbh() => "rtx";
        public static string fbi() => "quadro";
        public static string oh() => "intel";
        public static string ol() => "Integrated";
        public static string om() => "nvidia";
        public static string on() => "radeon";
        public static string oo() => "geforce";
        public static string op() => "Discrete";

        // ____sample1.cs
        public static string bmv() => "CSMain";
        public static string bmw() => "buffer1";
        public static string bmx() => "buffer2";

        // LicenseGate.cs
        public static string ewq() => ".tmp";

        // GameStart.cs
        public static string etf() => "graphics";
        public static string etg() => "Обнаружена встроенная видеокарта: ";
        public static string eth() => "\nВстроенная видеокарта не поддерживается: нужна дискретная видеокарта.";
        public static string eti() => "\nIntegrated graphics are not supported: a discrete graphics card is required.";
        public static string etj() => "Видеокарта: ";
        public static string etr() => "Недостаточно видеопамяти: {0} МБ (нужно не менее {1} МБ).";
        public static string ets() => "\nНедостаточно видеопамяти: нужно не менее 4 ГБ.";
        public static string ett() => "\nNot enough video memory: at least 4 GB is required.";
        public static string etu() => "Видеопамять: {0} МБ.";
        public static string etv() => "Приложение запущено не на Vulkan.";
        public static string etw() => "Приложение запущено не на Vulkan. Для корректной работы запустите его с Vulkan.";
        public static string etx() => "The application is not running on Vulkan. Run it with Vulkan for correct operation.";
        public static string ety() => @"\d+\.\d+(\.\d+)?";
        public static string etz() => "Версия Vulkan: ";
        public static string eua() => "Не удалось определить версию Vulkan: ";

        // VRAM_info.cs
        public static string cuq() => " ";
        public static string eqh() => "VRAM monitor error: ";
        public static string fbn() => "Обновите драйвер NVIDIA до версии 591.44 или новее.";
        public static string fbo() => "Update the NVIDIA driver to version 591.44 or newer.";
        public static string fbp() => " VRAM: OK.";
        public static string fbq() => " Видеопамять занята на 20-50%: закройте лишние программы, использующие видеокарту.";
        public static string fbr() => " Video memory is in use by other programs: close those that use the graphics card.";
        public static string fbs() => " Видеопамять занята более чем на 50%: закройте другие программы, использующие видеокарту.";
        public static string fbt() => "VRAM monitor: NVIDIA statistics are not available.";

        // UpdateChecker.cs
        public static string ffc() => System.Environment.GetEnvironmentVariable("FEMNET_UPDATE_URL") ?? "http://127.0.0.1:8788/version.json";

        // UpdateDialog.cs
        public static string fdy() => "Доступно обновление: версия ";
        public static string fdz() => "Обновить";
        public static string fea() => "Отменить";
        public static string feb() => "Update Available: version ";
        public static string fec() => "Update";
        public static string fed() => "Cancel";
        public static string fee() => "Доступно обновление: версия ";
        public static string fef() => "Обновить";
        public static string feg() => "Отменить";
        public static string feh() => "Update Available: version ";
        public static string fei() => "Update";
        public static string fej() => "Cancel";
        public static string feq() => "Доступно обновление: версия ";
        public static string fer() => "Обновить";
        public static string fes() => "Отменить";
        public static string fet() => "Update Available: version ";
        public static string feu() => "Update";
        public static string fev() => "Cancel";
        public static string few() => "Доступно обновление: версия ";
        public static string fex() => "Обновить";
        public static string fey() => "Отменить";
        public static string fez() => "Update Available: version ";
        public static string ffa() => "Update";
        public static string ffb() => "Cancel";

        // LicenseGate2 / LicensePingRunner (from PylonController.2.cs)
        public static string hmu() => "LicensePingRunner";

        // aw.cs (DxfExporter): four bounding-box exports (folder, folder, extension, name prefix, label child), the mesh export
        public static string gcq() => "Boxes";
        public static string gcr() => "DXF";
        public static string gcs() => "Boxes";
        public static string gct() => ".dxf";
        public static string gcu() => "AIBuilding_";
        public static string gcv() => "TextGenerator1";
        public static string gcw() => "DXF сохранён в папку ";
        public static string gcx() => "/DXF/Boxes";
        public static string gcy() => "DXF saved to the folder ";
        public static string gcz() => "/DXF/Boxes";
        public static string gda() => "Не удалось сохранить DXF";
        public static string gdb() => "Could not save the DXF";
        public static string gei() => "Building";
        public static string eng() => "DXF";
        public static string egv() => "Export";
        public static string bo() => ".dxf";
        public static string dr() => "AIBuilding_";
        public static string cs() => "TextGenerator1";
        public static string gcl() => "DXF сохранён в папку ";
        public static string gcm() => "/DXF/Export";
        public static string gcn() => "DXF saved to the folder ";
        public static string gco() => "Не удалось сохранить DXF";
        public static string gcp() => "Could not save the DXF";
        public static string ges() => "All";
        public static string @get() => "DXF";
        public static string geu() => "All";
        public static string gev() => ".dxf";
        public static string gew() => "AIBuilding_";
        public static string gex() => "TextGenerator1";
        public static string gey() => "DXF сохранён в папку ";
        public static string gez() => "/DXF/All";
        public static string gfa() => "DXF saved to the folder ";
        public static string gfb() => "/DXF/All";
        public static string gfc() => "Не удалось сохранить DXF";
        public static string gfd() => "Could not save the DXF";
        public static string gdp() => "Filtered";
        public static string gdq() => "DXF";
        public static string gdr() => "Filtered";
        public static string gds() => ".dxf";
        public static string gdt() => "AIBuilding_";
        public static string gdu() => "TextGenerator1";
        public static string gdv() => "DXF сохранён в папку ";
        public static string gdw() => "/DXF/Filtered";
        public static string gdx() => "DXF saved to the folder ";
        public static string gdy() => "/DXF/Filtered";
        public static string gdz() => "Не удалось сохранить DXF";
        public static string gea() => "Could not save the DXF";
        public static string gcg() => "Нет объектов для экспорта: включите колонны, стены или плиты";
        public static string gch() => "Nothing to export: tick pylons, walls or slabs";
        public static string gci() => "DxfCombinedMesh";
        public static string gcj() => "Mesh";
        public static string gck() => "Model";
        public static string geb() => "HeatmapMesh";
        public static string gec() => "Heatmap";
        public static string ged() => "RebarZonesMesh";
        public static string gee() => "RebarZones";
        public static string ds() => "0";
        public static string eh() => "Other";
        public static string gfe() => "SaveIndexStr.work";
        public static string buo() => "_Color";
        // 12-char name prefixes of the scene's pylons, walls and slabs (shared with the pylon, wall and slab tools)
        public static string qa() => "rebarwallpro";
        public static string qc() => "rebarcontour";
        public static string pm() => "slabConcrete";

        // DxfImporter.cs
        public static string gbq() => "ImportedDXF";
        public static string gbr() => "Markers";
        public static string gcc() => "Guides";
        public static string gcd() => "Preview";
        public static string gbw() => "DXF (*.dxf)\0*.dxf\0";
        public static string gbx() => "Открыть DXF / Open DXF";
        public static string gby() => "Файл не найден";
        public static string gbz() => "File not found";
        public static string gca() => "Файл не выбран";
        public static string gcb() => "No file chosen";

        // GizmoBaseExport.cs (DxfLayoutExporter)
        public static string dq() => "/DXF/";
    }
}
