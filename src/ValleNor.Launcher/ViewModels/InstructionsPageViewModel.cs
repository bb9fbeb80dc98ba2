/*
 * View model for the instructions page, holding fixed text and a two-tab toggle. Two commands
 * switch between the FiveM and original-game tabs. IsOriginalTab is derived from the same flag, so
 * the setter raises it along with IsFiveMTab. The requirements, steps and FAQ lists are built once
 * per instance and never change.
 */
using System.Windows.Input;
using ValleNor.Launcher.Helpers;

namespace ValleNor.Launcher.ViewModels;

/// <summary>
/// The number is given explicitly for display and is not taken from the item's position in the
/// list.
/// </summary>
public sealed record InstructionStep(int Number, string Title, string Text);
public sealed record FaqItem(string Question, string Answer);

public sealed class InstructionsPageViewModel : BaseViewModel
{
    /// <summary>
    /// The page opens on the FiveM tab.
    /// </summary>
    private bool _isFiveMTab = true;

    public InstructionsPageViewModel()
    {
        // Both commands are always enabled, and pressing the active tab again leaves the state as
        // it is.
        ShowFiveMCommand = new RelayCommand(() => IsFiveMTab = true);
        ShowOriginalCommand = new RelayCommand(() => IsFiveMTab = false);
    }

    public ICommand ShowFiveMCommand { get; }
    public ICommand ShowOriginalCommand { get; }

    public bool IsFiveMTab
    {
        get => _isFiveMTab;
        private set
        {
            // When the value is unchanged nothing is raised. Otherwise IsOriginalTab must be
            // raised by hand because it has no field of its own.
            if (!SetProperty(ref _isFiveMTab, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsOriginalTab));
        }
    }

    public bool IsOriginalTab => !_isFiveMTab;

    /// <summary>
    /// These read-only lists are set at construction and never replaced, so they need no change
    /// notification.
    /// </summary>
    public IReadOnlyList<string> Requirements { get; } =
    [
        "Windows 10 или 11, 64-разрядная",
        "Лицензионная GTA V (Steam, Epic Games или Rockstar Launcher): FiveM работает поверх неё",
        "Клиент FiveM с fivem.net",
        "Аккаунт на сайте ValleNor",
        "Стабильное интернет-соединение"
    ];

    /// <summary>
    /// The steps are numbered 1 to 6 by hand, so inserting a step means renumbering the ones after
    /// it.
    /// </summary>
    public IReadOnlyList<InstructionStep> Steps { get; } =
    [
        new(1, "Установите FiveM", "Скачайте клиент с fivem.net и запустите его один раз, дождавшись главного меню. Так он зарегистрируется в системе, и лаунчер сможет его найти."),
        new(2, "Войдите в аккаунт", "Используйте тот же аккаунт, что и на сайте ValleNor. Нет аккаунта — зарегистрируйтесь на сайте проекта (кнопка «Сайт проекта» в настройках)."),
        new(3, "Проверьте готовность", "На главной странице все пункты проверки должны быть зелёными: FiveM установлен, аккаунт подтверждён, сервер доступен. Адрес сервера лаунчер берёт с сайта сам."),
        new(4, "Нажмите «Запустить»", "Лаунчер получит для вас пропуск на сервер и откроет FiveM. Подключение к серверу пойдёт автоматически, адрес вводить не нужно."),
        new(5, "Не закрывайте лаунчер при загрузке", "Первая загрузка может занять несколько минут: FiveM собирает кэш и подгружает данные. Пока игра грузится, лаунчер должен оставаться открытым — он передаёт ей пропуск. Его можно свернуть."),
        new(6, "Создайте персонажа и играйте", "Персонажи и профиль привязаны к вашему аккаунту. Их карточки и статистику видно на странице «Аккаунт»; обновляются они раз в несколько минут.")
    ];

    /// <summary>
    /// Each entry pairs a problem as the user sees it with the steps that resolve it.
    /// </summary>
    public IReadOnlyList<FaqItem> Problems { get; } =
    [
        new("Пишет «FiveM не установлен»", "Установите FiveM с fivem.net и запустите его один раз до главного меню, затем вернитесь в лаунчер и нажмите «Запустить» снова."),
        new("Сервер «Нет связи» или недоступен", "Проверьте интернет и нажмите «Обновить» на странице «Серверы». Если сервер на техническом обслуживании, подождите: статус обновляется автоматически."),
        new("«Не удалось войти на сервер»", "Убедитесь, что аккаунт подтверждён на сайте. Выйдите из аккаунта (Настройки → «Выйти из аккаунта») и войдите заново."),
        new("«Порт занят»", "Лаунчеру нужен локальный порт, чтобы передать пропуск игре. Закройте программу, которая его занимает (чаще всего вторая копия лаунчера), и попробуйте снова."),
        new("Игра долго грузится", "Первый запуск и запуск после обновления FiveM занимают дольше: идёт сборка кэша. Дождитесь окончания, не закрывая лаунчер."),
        new("Что отправить в поддержку", "В «Настройках» нажмите «Сведения для поддержки» и вставьте скопированный текст в обращение. При необходимости приложите файл из папки логов — она открывается там же.")
    ];
}
