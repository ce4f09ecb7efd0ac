/*
 * Translates Russian UI text into English at runtime when English is the active language, and
 * stores the player's language choice in PlayerPrefs. A persistent GameObject carrying this
 * component is created before the first scene loads. After each scene load it waits one frame and
 * rewrites the text of every legacy Text and TextMeshPro component in that scene, inactive ones
 * included, while the static SetLocalizedText, TranslateFormat and ApplyTo helpers cover text set
 * from code or created later. Translate tries an exact lookup, then a case-insensitive lookup,
 * then a whitespace-collapsed lookup, then a chain of prefix and suffix rules that carry numbers
 * and names across unchanged. The active language is fixed when the component is created, so
 * SetLanguage only saves the new preference and asks for a restart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Persists the user's language preference and translates already-created Unity UI text.
    /// </summary>
    public sealed class GameLocalization : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key holding "ru" or "en". EnsureInitialized writes it on the first start and
        /// SetLanguage writes it on each change.
        /// </summary>
        private const string LanguagePreferenceKey = "GameLanguage";

        /// <summary>
        /// Maps Russian source text to English by exact ordinal match, so a key must reproduce the
        /// UI string character for character, including rich-text tags, emoji, trailing spaces and
        /// embedded newlines. Whole-string lookups only replace an entire text: the key "Л" changes
        /// a label that is exactly "Л" and leaves "Лимит времени: 5" to the prefix rules. The
        /// collection initializer calls Add, so a repeated key throws during type initialization
        /// and every later use of the class fails. Several prefix rules in Translate read keys here
        /// by indexer, so those keys must stay in the table.
        /// </summary>
        private static readonly Dictionary<string, string> EnglishTranslations =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "Язык", "Language" },
                { "{Режим} : {Карта}", "{Mode}: {Map}" },
                { "+20 XP ПРОПУСКА", "+20 PASS XP" },
                { "10 комнат", "10 rooms" },
                { "1000 предложений", "1000 offers" },
                { "359,9 Р", "359.9 RUB" },
                { "Gold pass + <color=#FE940B>10</color> уровней", "Gold Pass + <color=#FE940B>10</color> levels" },
                { "Ваш запрос на покупки", "Your purchase request" },
                { "Ваш запрос на покупки {0} шт.", "Your purchase request: {0} items" },
                { "Время матча: {}", "Match duration: {}" },
                { "Вы можете обменять 10 скинов одинаковой ценности на 1 более ценный скин", "Trade 10 skins of the same value for 1 more valuable skin" },
                { "Вы получите <size=25>(с учетом комиссии 20%)</size>", "You will receive <size=25>(including a 20% fee)</size>" },
                { "Выбрано <size=40><color=#ffffff>{0}/{1}</color></size>", "Selected <size=40><color=#ffffff>{0}/{1}</color></size>" },
                { "Закрыто на учет\nПопробуйте позже", "Temporarily closed\nPlease try again later" },
                { "Игрок станет лидером клана,\nВы - участник с максимальными правами", "The player will become the clan leader,\nYou are a member with the highest permissions" },
                { "Локальный клиент вашего устройства устарел! Рекомендуется обновить локальный клиент до последней версии для обеспечения совместимости и более комфортной игры.\n\n\n\n\nВаша версия - 0.0.0v0, версия сервера - 0.0.0v0.", "Your game client is outdated! Update to the latest version for compatibility and a better experience.\n\n\n\n\nYour version is 0.0.0v0; server version is 0.0.0v0." },
                { "Система рангов ещё недоступна\nВ разработке\nследите за прогрессом разработки в тгк", "The ranked system is not available yet\nIn development\nFollow development updates on our Telegram channel" },
                { "Система рангов недоступна\nследите за прогрессом разработки в тгк", "The ranked system is unavailable\nFollow development updates on our Telegram channel" },
                { "Эксклюзивная аниме-коллекция из 3 скинов. Выделись на поле боя!\n<size=50><- Коллекция переехала влево!</size>", "An exclusive anime collection with 3 skins. Stand out on the battlefield!\n<size=50><- The collection moved to the left!</size>" },
                { "Запросов на покупку 593274 шт. от", "593274 buy requests from" },
                { "Игр сыграно: 0 | 10", "Matches played: 0 | 10" },
                { "Игр сыграно: 2|10", "Matches played: 2|10" },
                { "Игр сыграно: ", "Matches played: " },
                { "Игры сыграно: ", "Matches played: " },
                { "Локальный клиент вашего устройства устарел! Рекомендуется обновить локальный клиент до последней версии для обеспечения совместимости и более комфортной игры.", "Your game client is outdated! Update to the latest version for compatibility and a better experience." },
                { "Ваша версия - 0.0.0v0, версия сервера - 0.0.0v0.", "Your version is 0.0.0v0; server version is 0.0.0v0." },
                { "Магазин <SIZE=25>BETA</SIZE>", "Shop <SIZE=25>BETA</SIZE>" },
                { "Недостаточно <color=#C3E0FD>C 1000</color>. Пожалуйста пополните баланс", "Not enough <color=#C3E0FD>C 1000</color>. Please top up your balance." },
                { "Недостаточно <color=#FFCA91>G 1000</color>. Пожалуйста пополните баланс", "Not enough <color=#FFCA91>G 1000</color>. Please top up your balance." },
                { "обновление 0.13.X", "update 0.13.X" },
                { "Оставь хороший отзыв о нас <3", "Leave us a nice review <3" },
                { "осталось {1/5} рекламм", "1/5 ads remaining" },
                { "От 2 до 5 символов", "2 to 5 characters" },
                { "Побеждает команда по результатам 15 раундов", "The team with the most wins after 15 rounds wins" },
                { "Регион <color=#7499d4>(Россия)</color>", "Region <color=#7499d4>(Russia)</color>" },
                { "Участники: 7/10", "Players: 7/10" },
                { "Участников 8/10", "Players 8/10" },
                { "Эксклюзивная аниме-коллекция из 3 скинов. Выделись на поле боя!", "An exclusive anime collection with 3 skins. Stand out on the battlefield!" },
                { "<size=50><- Коллекция переехала влево!</size>", "<size=50><- The collection moved to the left!</size>" },
                { "<color=Blue>Спецназ</color>", "<color=Blue>Counter-Terrorists</color>" },
                { "<color=Red>Террористы</color>", "<color=Red>Terrorists</color>" },
                { "Cамый ценный игрок: {ДцП} за обезвреживание бомбы", "Most valuable player: {Defuse Kit} for defusing the bomb" },
                { "Россия", "Russia" },
                { "Без клана", "No clan" },
                { "Нет клана", "No clan" },
                { "[БОТ]", "[BOT]" },
                { "БОТ", "BOT" },
                { "Л", "LAN" },
                { "О", "ONLINE" },
                { "Ошибка", "Error" },
                { "⚠\uFE0F Ошибка", "⚠\uFE0F Error" },
                { "Игрок", "Player" },
                { "Ошибка обработки ответа сервера", "Failed to process the server response" },
                { "Введите промокод.", "Enter a promo code." },
                { "В друзьях", "Friends" },
                { "Готово", "Done" },
                { "Подготовка...", "Preparing..." },
                { "Синхронизация игроков...", "Synchronizing players..." },
                { "Подключение к серверу...", "Connecting to server..." },
                { "Загрузка ресурсов карты...", "Loading map resources..." },
                { "Инициализация объектов (сетевые объекты)...", "Initializing objects (network objects)..." },
                { "✓ Бомба разминирована!", "✓ Bomb defused!" },
                { "💣 Бомба заложена!", "💣 Bomb planted!" },
                { "💥 Бомба взорвалась!", "💥 Bomb exploded!" },
                { "ГОЛОСОВАНИЕ ЗА КАРТУ", "MAP VOTING" },
                { "ЗАГРУЗКА МАТЧА...", "LOADING MATCH..." },
                { "ОЖИДАНИЕ СЛЕДУЮЩЕЙ ИГРЫ", "WAITING FOR THE NEXT GAME" },
                { "ГРАНАТЫ", "GRENADES" },
                { "Автор канала", "Channel creator" },
                { "Подписчики: загрузка...", "Subscribers: loading..." },
                { "Подписчики: нет данных", "Subscribers: no data" },
                { "Загрузка последнего видео...", "Loading latest video..." },
                { "Ошибка загрузки", "Failed to load" },
                { "Данные недоступны", "Data unavailable" },
                { "В ЭФИРЕ", "LIVE" },
                { "Последнее видео", "Latest video" },
                { "Регион: Россия", "Region: Russia" },
                { "Случайная карта", "Random map" },
                { "МАТЧ НАЧИНАЕТСЯ", "MATCH STARTING" },
                { "Вы\n✓ Принял", "You\n✓ Accepted" },
                { "Противник\n✗ Не принял", "Opponent\n✗ Declined" },
                { "Противник\n✓ Принял", "Opponent\n✓ Accepted" },
                { "Противник\n⏳ Ждём...", "Opponent\n⏳ Waiting..." },
                { "❌ Серверов не найдено", "❌ No servers found" },
                { "Фон профиля включен ✓", "Profile background enabled ✓" },
                { "Фон профиля отключен", "Profile background disabled" },
                { "Фон мини включен ✓", "Mini-profile background enabled ✓" },
                { "Фон мини отключен", "Mini-profile background disabled" },
                { "Отключен", "Disabled" },
                { "Вы можете отправлять сообщения", "You can send messages" },
                { "Вы заблокированы в глобальном чате", "You're blocked from global chat" },
                { "❌ Нет соединения", "❌ No connection" },
                { "🌐 Открываем оплату...", "🌐 Opening payment..." },
                { "❌ Ошибка покупки", "❌ Purchase failed" },
                { "₽ РУБЛИ", "₽ RUBLES" },
                { "Подписчики: ", "Subscribers: " },
                { "Платформа: ", "Platform: " },
                { "Россия: ", "Russia: " },
                { "📊 Доступных серверов: ", "📊 Available servers: " },
                { "Пинг: ", "Ping: " },
                { "Доступных серверов: ", "Available servers: " },
                { "Создатель: ", "Creator: " },
                { "Макс. кол-во игроков: ", "Max players: " },
                { "Лимит времени: ", "Time limit: " },
                { "Имя комнаты: ", "Room name: " },
                { "Сброс лимита: ", "Limit resets: " },
                { "Недостаточно рублей! Не хватает ", "Not enough rubles! Short by " },
                { "⏳ Обработка...", "⏳ Processing..." },
                { "✅ Успешно!", "✅ Success!" },
                { "⏳ Подключение...", "⏳ Connecting..." },
                { "✅ Оплата подтверждена", "✅ Payment confirmed" },
                { "❌ Оплата отклонена", "❌ Payment declined" },
                { "⭐ ЗОЛОТО", "⭐ GOLD" },
                { "Без имени", "Unnamed" },
                { "Не в сети", "Offline" },
                { "Оффлайн", "Offline" },
                { "Онлайн", "Online" },
                { "Отошёл", "Away" },
                { "В лобби", "In lobby" },
                { "Создать...", "Creating..." },
                { "Тег 1-4 символа", "Tag must be 1-4 characters" },
                { "Имя 3-20 символов", "Name must be 3-20 characters" },
                { "Нужно отправить заявку", "Application required" },
                { "Заявка отправлена", "Application sent" },
                { "Вы уже в клане", "You're already in a clan" },
                { "Вы уже в клане!", "You're already in a clan!" },
                { "Администратор", "Administrator" },
                { "Модератор", "Moderator" },
                { "Офицер", "Officer" },
                { "Ветеран", "Veteran" },
                { "Рекрутер", "Recruiter" },
                { "Участник", "Member" },
                { "Гость", "Guest" },
                { "Закрыто", "Closed" },
                { "Любой может вступить в клан", "Anyone can join the clan" },
                { "Только по приглашению", "Invitation only" },
                { "По заявкам", "By application" },
                { "Требуется подтверждение админа", "Admin approval required" },
                { "Вы успешно вступили в клан!", "You joined the clan!" },
                { "Заявка успешно отправлена. Ожидайте одобрения.", "Application sent successfully. Please wait for approval." },
                { "Ошибка подключения к серверу.", "Could not connect to the server." },
                { "Нет соединения с сервером", "Could not connect to the server" },
                { "Ошибка отправки заявки.", "Failed to send the application." },
                { "Ошибка обработки данных.", "Failed to process the data." },
                { "Ошибка загрузки данных", "Failed to load data" },
                { "Нет активных заявок на вступление", "No active join applications" },
                { "Не удалось загрузить список заявок.", "Failed to load the application list." },
                { "Ошибка создания клана", "Failed to create clan" },
                { "Ошибка: войдите в аккаунт", "Error: please sign in" },
                { "Ошибка сессии — перезайдите в аккаунт", "Session error — please sign in again" },
                { "Нужно 500 G для создания клана", "500 G is required to create a clan" },
                { "Клан с таким названием уже есть", "A clan with this name already exists" },
                { "Клан с таким тегом уже есть", "A clan with this tag already exists" },
                { "Вы уже состоите в клане.", "You're already in a clan." },
                { "Вы уже состоите в клане", "You're already in a clan" },
                { "Клан закрыт для вступления.", "This clan is closed to new members." },
                { "Ошибка: ", "Error: " },
                { "Ваше звание: ", "Your rank: " },
                { "Текущее звание: ", "Current rank: " },
                { "Текущий MMR: ", "Current MMR: " },
                { "Макс. MMR: ", "Max MMR: " },
                { "Мин. MMR: ", "Min MMR: " },
                { "Макс. звание: ", "Highest rank: " },
                { "Звание сейчас: ", "Current rank: " },
                { "уровень: ", "Level: " },
                { "Недостаточно средств (Требуется: ", "Not enough funds (Required: " },
                { "Ошибка парсинга JSON: ", "JSON parsing error: " },
                { "Ошибка загрузки профиля пользователя: ", "Failed to load user profile: " },
                { "Ошибка загрузки фона профиля: ", "Failed to load profile background: " },
                { "Unknown Item", "Unknown Item" },
                { "НЕТ В ПРОДАЖЕ", "OUT OF STOCK" },
                { "Мой запрос", "My request" },
                { "Отменить", "Cancel" },
                { "НА РЫНКЕ НЕТ ТОВАРОВ\nУ ВАС НЕТУ СКИНОВ К ПРОДАЖЕ", "NO ITEMS ON THE MARKET\nYOU HAVE NO SKINS FOR SALE" },
                { "НЕТ ПРЕДЛОЖЕНИЙ", "NO OFFERS" },
                { "НЕТ ПРЕДЛОЖЕНИЙ\nОЖИДАЮЩИХ АКТИВНЫЕ ПРЕДЛОЖЕНИЯ", "NO OFFERS\nWAITING FOR ACTIVE OFFERS" },
                { "НЕДОСТАТОЧНО СРЕДСТВ", "NOT ENOUGH FUNDS" },
                { "Unknown Collection", "Unknown Collection" },
                { "ПОЛУЧЕНО", "CLAIMED" },
                { "ОТПРАВКА...", "SENDING..." },
                { "ЗАБРАТЬ", "CLAIM" },
                { "Русский", "Russian" },
                { "Английский", "English" },
                { "Переключать на поднятое", "Switch to picked-up weapon" },
                { "Максимальное", "Maximum" },
                { "Смена языка", "Language change" },
                { "Чтобы применить выбранный язык, перезапустите игру.", "Restart the game to apply the selected language." },
                { "Перезапустить", "Restart now" },
                { "Позже", "Later" },
                { "Назад", "Back" },
                { "Закрыть", "Close" },
                { "Отмена", "Cancel" },
                { "Подтвердить", "Confirm" },
                { "Применить", "Apply" },
                { "Сбросить", "Reset" },
                { "Повторить", "Retry" },
                { "Продолжить", "Continue" },
                { "Выйти", "Exit" },
                { "Выход", "Exit" },
                { "Открыть", "Open" },
                { "Выбрать", "Select" },
                { "Создать", "Create" },
                { "Играть", "Play" },
                { "Профиль", "Profile" },
                { "Настройки", "Settings" },
                { "Основные настройки", "General settings" },
                { "Управление", "Controls" },
                { "Звук", "Audio" },
                { "Загрузить из галереи", "Upload from gallery" },
                { "Помощь", "Help" },
                { "Информация", "Information" },
                { "История", "History" },
                { "Статистика", "Statistics" },
                { "Чаты", "Chats" },
                { "Друзья", "Friends" },
                { "Найти друзей", "Find friends" },
                { "Добавить в друзья", "Add friend" },
                { "Клан", "Clan" },
                { "Кланы", "Clans" },
                { "Вы в клане", "You're in a clan" },
                { "Создать клан", "Create a clan" },
                { "Найти клан", "Find a clan" },
                { "Переименовать клан", "Rename clan" },
                { "Название клана уже используется", "Clan name is already in use" },
                { "Имя клана уже используется", "Clan name is already in use" },
                { "Тип клана", "Clan type" },
                { "Чат клана", "Clan chat" },
                { "Покинуть клан", "Leave clan" },
                { "Выгнать из клана", "Remove from clan" },
                { "Список пуст", "List is empty" },
                { "Список комнат", "Room list" },
                { "Создать свою комнату", "Create a room" },
                { "Настройки комнаты", "Room settings" },
                { "Сервера", "Servers" },
                { "Серверы", "Servers" },
                { "Выберите режим", "Select a mode" },
                { "Соревновательный режим", "Competitive mode" },
                { "Командный Бой", "Team Deathmatch" },
                { "Гонка Вооружений", "Arms Race" },
                { "Дуэль снайперов", "Sniper Duel" },
                { "Закладка бомбы", "Bomb Defusal" },
                { "Бомб Мод", "Bomb Mode" },
                { "Бомб Мод (без планта)", "Bomb Mode (No Planting)" },
                { "Рейтинговые игры недоступны", "Ranked matches are unavailable" },
                { "Ранг будет доступен после калибровки", "Rank unlocks after calibration" },
                { "Звание отсутствует", "No rank" },
                { "Ранг", "Rank" },
                { "Игроки", "Players" },
                { "Участники", "Players" },
                { "Команда", "Team" },
                { "Террористы", "Terrorists" },
                { "Спецназ", "Counter-Terrorists" },
                { "Смена команд", "Switch teams" },
                { "Счет", "Score" },
                { "Победа", "Victory" },
                { "Результат", "Result" },
                { "Убийств", "Kills" },
                { "Сыграно матчей", "Matches played" },
                { "Сыграть 3 матча", "Play 3 matches" },
                { "Достигните 20 уровня", "Reach level 20" },
                { "Точность", "Accuracy" },
                { "Процент убийств в голову", "Headshot percentage" },
                { "Кол-во выстрелов", "Shots fired" },
                { "Кол-во попаданий", "Hits" },
                { "Общая громкость", "Master volume" },
                { "Громкость музыки в игре", "In-game music volume" },
                { "Громкость музыки в меню", "Menu music volume" },
                { "Сглаживание", "Anti-aliasing" },
                { "Текстуры", "Textures" },
                { "Чувствительность", "Sensitivity" },
                { "Чувствительность с прицелом", "Scoped sensitivity" },
                { "Джойстик", "Joystick" },
                { "Кнопка стрельбы", "Fire button" },
                { "Зона стрельбы", "Fire button area" },
                { "Прыжок", "Jump" },
                { "Расположение кнопок", "Button layout" },
                { "Тип перекрестия", "Crosshair type" },
                { "Цвет перекрестия", "Crosshair color" },
                { "Прозрачность", "Opacity" },
                { "Высокое", "High" },
                { "Среднее", "Medium" },
                { "Низкое", "Low" },
                { "Очень низкое", "Very Low" },
                { "По умолчанию", "Default" },
                { "Стандартный", "Default" },
                { "Инвентарь", "Inventory" },
                { "Предметы", "Items" },
                { "Редкость", "Rarity" },
                { "Купить", "Buy" },
                { "Продать", "Sell" },
                { "Продано!", "Sold!" },
                { "Покупка", "Purchase" },
                { "История покупок", "Purchase history" },
                { "Запросы на покупку", "Buy requests" },
                { "Запросы на продажу", "Sell requests" },
                { "Недостаточно средств", "Not enough funds" },
                { "Введите цену", "Enter a price" },
                { "Пожалуйста, введите корректную цену", "Please enter a valid price" },
                { "Введите имя", "Enter a name" },
                { "Введите название", "Enter a name" },
                { "Введите количество", "Enter an amount" },
                { "Введите имя или ID игрока", "Enter a player name or ID" },
                { "Введите промокод...", "Enter a promo code..." },
                { "Выберите иконку", "Select an icon" },
                { "Фильтр", "Filter" },
                { "Новые заявки", "New requests" },
                { "Мои запросы", "My listings" },
                { "Отклоненные", "Declined" },
                { "Заблокированные", "Blocked" },
                { "Отклонить", "Decline" },
                { "Передать", "Transfer" },
                { "Назначить", "Assign" },
                { "Переименовать", "Rename" },
                { "Покинуть матч", "Leave match" },
                { "Выйти из лобби", "Leave lobby" },
                { "Не в игре", "Not in a match" },
                { "Восстановить покупки", "Restore purchases" },
                { "Ошибка запроса", "Request error" },
                { "Ошибка подключения", "Connection error" },
                { "Пожалуйста, подождите", "Please wait" },
                { "Попробуйте позже", "Please try again later" },
                { "Проверка сессии...", "Checking session..." },
                { "Загрузка...", "Loading..." },
                { "Проверка системы...", "Checking system..." },
                { "Проверка обновлений...", "Checking for updates..." },
                { "Проверка доступа к памяти...", "Checking storage access..." },
                { "Вход выполнен. Загрузка...", "Signed in. Loading..." },
                { "Выберите способ входа", "Choose a sign-in method" },
                { "Вход с помощью Google", "Sign in with Google" },
                { "Вход с помощью ВК", "Sign in with VK" },
                { "Войти", "Sign in" },
                { "Войдите в аккаунт!", "Please sign in!" },
                { "Войдите заново", "Please sign in again" },
                { "Сессия истекла. Войдите заново.", "Session expired. Please sign in again." },
                { "Ошибка авторизации. Войдите заново.", "Authorization failed. Please sign in again." },
                { "Главное меню", "Main menu" },
                { "Проверка Google Play Games...", "Checking Google Play Games..." },
                { "Получение токена...", "Retrieving token..." },
                { "Авторизация на сервере...", "Authorizing with server..." },
                { "Проверка авторизации...", "Checking authorization..." },
                { "Загрузка данных пользователя...", "Loading user data..." },
                { "Загрузка меню...", "Loading menu..." },
                { "VK: авторизация...", "VK: authorizing..." },
                { "Открываем авторизацию VK...", "Opening VK authorization..." },
                { "Вход после регистрации...", "Signing in after registration..." },
                { "Аккаунт создан! Загрузка меню...", "Account created! Loading menu..." },
                { "Обработка VK токена...", "Processing VK token..." },
                { "Авторизация через VK на сервере...", "Authorizing with server via VK..." },
                { "VK вход выполнен. Загрузка...", "VK sign-in complete. Loading..." },
                { "Открываем выбор Google аккаунта...", "Opening Google account selection..." },
                { "Получение серверного токена...", "Retrieving server token..." },
                { "Получение данных авторизации...", "Retrieving authorization data..." },
                { "Промокод", "Promo code" },
                { "Пожалуйста, подождите.\nСистема проверяет промокод...", "Please wait.\nChecking promo code..." },
                { "Готово, продолжаем...", "Done, continuing..." },
                { "Готово, статус: ", "Done, status: " },
                { "Проверка наличия интернет соединения...", "Checking internet connection..." },
                { "Проверка соединения...", "Checking connection..." },
                { "Нет подключения к интернету!", "No internet connection!" },
                { "Ошибка проверки бана: ", "Ban check error: " },
                { "Ошибка проверки версии. Попробуйте позже.", "Version check failed. Please try again later." },
                { "Ошибка входа после регистрации", "Registration sign-in failed" },
                { "Файл не найден, требуется авторизация.", "File not found; authorization is required." },
                { "Проверка наличия интернет соединения... ", "Checking internet connection... " },
                { "Учетная запись заблокирована", "Account blocked" },
                { "Ваша учётная запись заблокирована.", "Your account has been banned." },
                { "Ваша учётная запись временно заблокирована.", "Your account has been temporarily blocked." },
                { "Причина:", "Reason:" },
                { "Дата бана:", "Ban date:" },
                { "Срок:", "Duration:" },
                { "Бессрочно", "Permanent" },
                { "Ваш ID:", "Your ID:" },
                { "Обжаловать", "Appeal" },
                { "Понятно", "Got it" },
                { "Обновить", "Update" },
                { "Доступно обновление", "Update available" },
                { "Обновление обязательно", "Update required" },
                { "Технические работы", "Maintenance" },
                { "Обработка...", "Processing..." },
                { "Оплата", "Payment" },
                { "Оплата Battle Pass", "Battle Pass Payment" },
                { "Платёж отменён", "Payment cancelled" },
                { "Платёж создан, но сервер не прислал ссылку на оплату.", "Payment was created, but the server did not provide a payment link." },
                { "Покупка подтверждена", "Purchase confirmed" },
                { "Покупка не завершена", "Purchase incomplete" },
                { "Не удалось отменить платёж", "Could not cancel payment" },
                { "Отмена платежа", "Cancel payment" },
                { "Отменить платёж", "Cancel payment" },
                { "Отправляем запрос на отмену платежа.", "Sending a payment cancellation request." },
                { "Отменяем…", "Cancelling..." },
                { "Запрос не отправлен. Проверь подключение и попробуй ещё раз.", "Request was not sent. Check your connection and try again." },
                { "Проверь соединение и попробуй ещё раз.", "Check your connection and try again." },
                { "Теперь можно выбрать и купить другой товар.", "You can now select and buy another item." },
                { "Состояние боевого пропуска обновляется.", "Battle Pass status is being updated." },
                { "Платёж не выполнен.", "Payment failed." },
                { "Открыта страница YooKassa. Пропуск или уровни появятся после подтверждения оплаты.", "YooKassa checkout is open. The pass or levels will be added after payment is confirmed." },
                { "Оплатить", "Pay" },
                { "Далее", "Next" },
                { "Узнать подробнее", "Learn more" },
                { "Принять участие", "Join" },
                { "Опрос за следующую карту", "Vote for the next map" },
                { "Выбрать карту", "Select map" },
                { "Выбор карты", "Map selection" },
                { "ЗАДАНИЯ", "MISSIONS" },
                { "ЗАДАНИЯ СОБЫТИЯ:", "EVENT MISSIONS:" },
                { "МЕНЮ ПАУЗЫ", "PAUSE MENU" },
                { "МЕНИТЬ КОМАНДУ", "CHANGE TEAM" },
                { "ТЕРРОРИСТЫ", "TERRORISTS" },
                { "СПЕЦНАЗ ВЫЙГРАЛ", "COUNTER-TERRORISTS WIN" },
                { "ВЫ ПОВЫСИЛИ УРОВЕНЬ", "LEVEL UP" },
                { "ВСЕ", "ALL" },
                { "ОБЕЗВРЕЖИВАНИЕ", "DEFUSE" },
                { "Время до окончания покупки", "Time left to buy" },
                { "Авто спавн", "Auto-spawn" },
                { "ВЫБРАНО", "SELECTED" },
                { "Хорошая игра", "Good game" },
                { "ДЕНЬГИ", "MONEY" },
                { "СЧЕТ", "SCORE" },
                { "Пулеметы", "Machine guns" },
                { "Нанесено урона:", "Damage dealt:" },
                { "Получено урона:", "Damage taken:" },
                { "Бронепробиваемость", "Armor penetration" },
                { "Патроны:", "Ammo:" },
                { "Спавн", "Spawn" },
                { "Магазин", "Shop" },
                { "Пинг", "Ping" },
                { "Побеждает команда, совершившая наибольшее количество убийств", "The team with the most kills wins" },
                { "Завершите матчи в любом игровом режиме.", "Complete matches in any game mode." },
                { "Данный набор включает:", "This set includes:" },
                { "Оставь хороший отзыв о нас", "Leave us a review" },
                { "Оставить отзыв", "Leave a review" },
                { "Твоя оценка поможет нам стать лучше!", "Your review helps us improve!" },
                { "Написать сообщение...", "Write a message..." },
                { "ВНИМАНИЕ", "WARNING" },
                { "ВНИМАНИЕ: прогресс начисляется ТОЛЬКО при игре с игроками! При игре с ботами прогресс не начисляется!", "WARNING: Progress is earned only in matches with other players—not bots!" },
                { "Название комнаты: {}", "Room name: {}" },
                { "Название комнаты: {0}", "Room name: {0}" },
                { "Регион: {регион}", "Region: {region}" },
                { "Регион: {0}", "Region: {0}" },
                { "Пинг: {пинг}", "Ping: {ping}" },
                { "Пинг: {0}", "Ping: {0}" },
                { "Игр выйграно: {0}", "Matches won: {0}" },
                { "Макс. кол-во игроков: {}", "Max players: {}" },
                { "Макс. кол-во игроков: {0}", "Max players: {0}" },
                { "Выбрано {0}/{1}", "Selected {0}/{1}" },
                { "Доступно после \"{0}\" медали", "Unlocked after the \"{0}\" medal" },
                { "Сеть", "Network" },
                { "Не удалось проверить бан. Повторить?", "Could not check ban. Retry?" },
                { "Проверьте подключение к интернету!", "Check your internet connection!" },
                { "Ок", "OK" },
                { "Переподключение к серверам. ПОДОЖДИТЕ...", "Reconnecting to servers. Please wait..." },
                { "Пользовательское соглашение", "Terms of Use" },
                { "Восстановление пароля", "Password recovery" },
                { "Используйте новый пароль для входа в аккаунт", "Use your new password to sign in" },
                { "Смена пароля", "Change password" },
                { "Отправить код", "Send code" },
                { "Войти по старинке: логин и пароль", "Sign in with username and password" },
                { "Попробовать еще раз", "Try again" },
                { "Выйти из игры", "Exit game" },
                { "Соединение с сервером было потеряно. Пожалуйста, проверьте ваше интернет-соединение и попробуйте повторно подключиться.", "Lost connection to the server. Check your internet connection and try reconnecting." },
                { "Новый уровень", "Level up" },
                { "Не выполнено", "Not completed" },
                { "НЕ ВЫПОЛНЕНО", "NOT COMPLETED" },
                { "Осталось уровней до максимума", "Levels remaining to max" },
                { "Получить уровни", "Get levels" },
                { "Получить Gold Pass", "Get Gold Pass" },
                { "Получить Gold Pass +", "Get Gold Pass +" },
                { "Страница {0} / {1}", "Page {0} / {1}" },
                { "Gold pass", "Gold Pass" },
                { "Реклама", "Ad" },
                { "Прогресс", "Progress" },
                { "Приватность", "Privacy" },
                { "Помоги нам стать лучше! Поделись своими впечатлениями об игре в магазине.", "Help us improve! Share your thoughts about the game in the store." },
                { "Рандомная комната", "Random room" },
                { "Личная переписка", "Direct messages" },
                { "Личка", "Direct messages" },
                { "Итого:", "Total:" },
                { "Дата", "Date" },
                { "Ник", "Username" },
                { "Посмотреть награды", "View rewards" },
                { "Купить голду", "Buy gold" },
                { "В разработке", "In development" },
                { "Участие в тестировании", "Join the test" },
                { "Нам нужны тестеры для публикации игры в Google Play", "We need testers to publish the game on Google Play" },
                { "Оценить Tactical Shooter", "Rate Tactical Shooter" },
                { "Выбрать из стандартных", "Choose from defaults" },
                { "Получить медаль", "Earn a medal" },
                { "Другая инфа", "Other info" },
                { "Ввести имя", "Enter a name" },
                { "Тип лобби", "Lobby type" },
                { "Переподключиться", "Reconnect" },
                { "Задания", "Missions" },
                { "Бомбу необходимо установить на месте закладки", "The bomb must be planted at the bomb site" },
                { "Комната", "Room" },
                { "Соревнования", "Competitions" },
                { "Найти на рынке", "Find on market" },
                { "Кастомизация", "Customization" },
                { "Выйти из аккаунта", "Log out" },
                { "Режим", "Mode" },
                { "Карта", "Map" },
                { "Стоимость:", "Cost:" },
                { "РАНГ", "RANK" },
                { "СПЕЦНАЗ", "COUNTER-TERRORISTS" },
                { "Ожидание игроков", "Waiting for players" },
                { "Перекрестие", "Crosshair" },
                { "Получить за {0} ₽", "Get for {0} RUB" },
                { "Получить бесплатно", "Get for free" },
                { "Скидка {0}%", "Save {0}%" },
                { "устаревший клиент игры", "Outdated game client" },
                { "Переподключение к серверам", "Reconnecting to servers" },
                { "ПОДОЖДИТЕ...", "PLEASE WAIT..." },
                { "Описание канала: YouTube", "Channel description: YouTube" },
                { "в эфире!", "LIVE!" },
                { "Введите ваш email, и мы отправим вам код для восстановления", "Enter your email and we'll send you a recovery code" },
                { "ССЫЛКА: youtube.com/@channel", "LINK: youtube.com/@channel" },
                { "! Обновлённый дизайн !", "! Updated design !" },
                { "МЕДИЙНЫЙ АВТОР по TS", "TS MEDIA CREATOR" },
                { "ВВОД MAIL", "ENTER EMAIL" },
                { "остаться на старой", "Keep the old one" },
                { "Окей", "Okay" },
                { "Вход", "Sign in" },
                { "ПЛАТФОРМА: YouTube", "PLATFORM: YouTube" },
                { "Введите код из письма и задайте новый пароль", "Enter the code from your email and choose a new password" },
                { "Введите имя или тэг клана", "Enter a clan name or tag" },
                { "Счёт", "Score" },
                { "Игра завершена. Один из игроков покинул игру", "The match ended because a player left" },
                { "Подарок", "Gift" },
                { "Удача", "Luck" },
                { "Вы:", "You:" },
                { "Звание отсутствует:", "No rank:" },
                { "Имя", "Name" },
                { "проданно!", "Sold!" },
                { "★ Задания", "★ Missions" },
                { "Игра найдена", "Match found" },
                { "Система рангов ещё недоступна", "The ranked system is not available yet" },
                { "следите за прогрессом разработки в тгк", "Follow development updates on our Telegram channel" },
                { "внутриигровые уведомления", "In-game notifications" },
                { "Игры Сталкера", "Stalker's Games" },
                { "безумный санта", "Mad Santa" },
                { "Соревновательный режим не доступен", "Competitive mode is unavailable" },
                { "добавить привязку аккаунта к:", "Link this account to:" },
                { "убрано на переработку :(", "Removed for rework :(" },
                { "Карта:", "Map:" },
                { "приобрести новую коллекцию", "Get a new collection" },
                { "страница", "Page" },
                { "РАЗРЕШИТЬ БОТОВ В МАТЧЕ", "ALLOW BOTS IN MATCH" },
                { "написать другу...", "Write to a friend..." },
                { "Введите имя комнаты", "Enter a room name" },
                { "Получены награды:", "Rewards received:" },
                { "Выбрать комнату", "Select a room" },
                { "Можно вступить", "You can join" },
                { "голосовать", "Vote" },
                { "Введи промокод...", "Enter a promo code..." },
                { "Если тебе нравится Tactical Shooter — поставь оценку и расскажи о впечатлениях.", "If you enjoy Tactical Shooter, rate the game and share your thoughts." },
                { "получить", "Get" },
                { "посмотрев рекламу", "by watching an ad" },
                { "недоступно", "Unavailable" },
                { "Соревновательные игры не доступны", "Ranked matches are unavailable" },
                { "Вы преждевременно покинули последний матч", "You left your last match early" },
                { "Загрузка....", "Loading...." },
                { "Анизотропная фильтрация", "Anisotropic filtering" },
                { "Закрыто на учет", "Temporarily closed" },
                { "BELTEVEL купил за ", "BELTEVEL bought for " },
                { "Игрок станет лидером клана,", "The player will become the clan leader," },
                { "или", "or" },
                { "Помоги нам стать лучше!\nПоделись своими впечатлениями об игре в магазине.", "Help us improve!\nShare your thoughts about the game in the store." },
                { "ч", "h" },
                { "Две команды сражаются друг против друга. Побеждает команда, набравшая больше убийств за ограниченное время.", "Two teams fight against each other. The team with the most kills before time runs out wins." },
                { "получить Gold Pass Plus", "Get Gold Pass Plus" },
                { "по кнопке ниже", "using the button below" },
                { "успешно", "Successfully" },
                { "МАТЧМЕЙКИНГ (ALPHA)", "MATCHMAKING (ALPHA)" },
                { "Убийств в голову", "Headshot kills" },
                { "подписывайся на наш тг канал", "Follow our Telegram channel" },
                { "Ранг отсутствует:", "No rank:" },
                { "заработать!", "Earn it!" },
                { "Вы не состоите в клане", "You are not in a clan" },
                { "Введите количество ботов", "Enter the number of bots" },
                { "Это ошибка...", "An error occurred..." },
                { "ИЛИ ПОЛУЧИТЬ БЕСПЛАТНО ЗА ПРОСМОТР РЕКЛАМЫ", "OR GET IT FREE BY WATCHING AN AD" },
                { "Общее время в игре", "Total play time" },
                { "Смена иконки", "Change icon" },
                { "Подписаться", "Subscribe" },
                { "ВНИМАНИЕ: прогресс начисляется ТОЛЬКО при игре с игроками! С при игре с ботами начисление прогресса игнорируется!", "WARNING: Progress is earned only in matches with other players. Progress is not earned when playing with bots." },
                { "общий чат", "Global chat" },
                { "Смертей", "Deaths" },
                { "был куплен", "was purchased" },
                { "Получить", "Get" },
                { "Заказать", "Place order" },
                { "ВЫГНАТЬ", "KICK" },
                { "Политика Конфиденциальности", "Privacy Policy" },
                { "начать", "Start" },
                { "Вы отключились от соревновательного матча.", "You were disconnected from the competitive match." },
                { "- Можно выбрать карту", "- Map voting is available" },
                { "- Нельзя выбрать карту", "- Map voting is unavailable" },
                { "Вы не состоите в клане, пожалуйста, попробуйте", "You are not in a clan. Please try again." },
                { "Предметы:", "Items:" },
                { "Учасники", "Participants" },
                { "Поменял название клана", "Changed the clan name" },
                { "- Открытая игра", "- Open game" },
                { "- Только по приглашению", "- Invite only" },
                { "Представляем Вам новые наборы в честь выхода Рейтинговых игр", "Introducing new sets to celebrate the release of Ranked matches" },
                { "Вы еще не создали ни одного запроса на покупку", "You haven't created any buy requests yet" },
                { "Режим движения сидя", "Crouch movement mode" },
                { "Детализация шейдеров", "Shader detail" },
                { "Только друзья", "Friends only" },
                { "тэг", "Tag" },
                { "Вы друзья", "You are friends" },
                { "Открытый", "Open" },
                { "Закрытый", "Private" },
                { "Толщина линий", "Line thickness" },
                { "Цене", "Price" },
                { "Длина линий", "Line length" },
                { "Player Name отправил приглашение", "Player Name sent an invitation" },
                { "Заявки", "Requests" },
                { "приглашение в лобби", "Lobby invitation" },
                { "Не было последних действий...", "No recent activity..." },
                { "Допускаются буквы латинского алфавита, цифры, знак подчёркивания и знак дефиса", "Only Latin letters, numbers, underscores, and hyphens are allowed." },
                { "Расстояние", "Distance" },
                { "Только мои запросы", "My requests only" },
                { "Линии", "Lines" },
                { "счёт", "Score" },
                { "Исходящие", "Outgoing" },
                { "Вы - участник с максимальными правами", "You are a member with the highest permissions" },
                { "История продаж", "Sales history" },
                { "Создать лобби", "Create a lobby" },
                { "КРАФТИНГ", "CRAFTING" },
                { "шт.", "pcs." },
                { "- Закрытая игра", "- Private game" },
                { "- Присоединяется любой игрок", "- Anyone can join" },
                { "Игра", "Game" },
                { "Крафт", "Craft" },
                { "Коллекция:", "Collection:" },
                { "Отрицательный баланс. Пополните баланс для разблокировки инвентаря.", "Your balance is negative. Add funds to unlock your inventory." },
                { "Подтвердите покупку данного предмета за:", "Confirm purchase of this item for:" },
                { "Запрос на продажу", "Sell request" },
                { "Редкость:", "Rarity:" },
                { "Название:", "Name:" },
                { "Сортировать по:", "Sort by:" },
                { "Снять", "Unequip" },
                { "Рынок", "Market" },
                { "Поиск подходящего предложения...", "Searching for a matching offer..." },
                { "Аккаунт", "Account" },
                { "Запрос на покупку", "Buy request" },
                { "Вид рук и оружия", "Hands and weapon view" },
                { "Продано", "Sold" },
                { "Введите тэг клана", "Enter a clan tag" },
                { "Целевая частота кадров", "Target frame rate" },
                { "Отклонено", "Declined" },
                { "Запросы", "Requests" },
                { "Настройка перекрестия", "Crosshair settings" },
                { "Куплено", "Purchased" },
                { "Счетчик ФПС", "FPS counter" },
                { "Осмотреть", "Inspect" },
                { "Восстановить", "Restore" },
                { "название", "Name" },
                { "Вторая кнопка броска гранаты", "Secondary grenade throw button" },
                { "Переключать на поднятое оружие", "Switch to picked-up weapon" },
                { "Введите название клана", "Enter a clan name" },
                { "Применить для CT", "Apply to CT" },
                { "Площадка", "Listings" },
                { "Мы в соц. сетях", "Find us on social media" },
                { "Нет в продаже", "Not for sale" },
                { "Активность", "Activity" },
                { "Система рангов недоступна", "The ranked system is unavailable" },
                { "Приминить", "Apply" },
                { "Карта: ", "Map: " },
                { "СЛЕД.  КАРТА pizdec", "NEXT MAP" },
                { "СМЕНИТЬ КОМАНДУ", "SWITCH TEAM" },
                { "СЛЕДУЮЩАЯ КАРТА", "NEXT MAP" },
                { "ПЕРЕПОДКЛЮЧЕНИЕ...", "RECONNECTING..." },
                { "ой! Это бан, честно.", "Oops! This is a ban, honestly." },
                { "Если тебе нравится Tactical Shooter — поставь оценку и расскажи о ", "If you enjoy Tactical Shooter, rate the game and share your " },
                { "впечатления.", "thoughts." },
                { "Помоги нам стать лучше!", "Help us improve!" },
                { "Поделись своими впечатлениями об игре в магазине.", "Share your thoughts about the game in the store." },
                { "Две команды сражаются друг против друга.", "Two teams fight against each other." },
                { "Побеждает команда, набравшая больше убийств", "The team with the most kills wins" },
                { "за ограниченное время.", "before time runs out." },
                { "ИЛИ ПОЛУЧИТЬ БЕСПЛАТНО ЗА ПРОСМОТР", "OR GET IT FREE BY WATCHING AN" },
                { "РЕКЛАМЫ", "AD" },
                { "HEX код", "HEX code" },
                { "Видео", "Video" },
                { "ВЫБРАТЬ РЕЖИМ", "SELECT A MODE" },
                { "Выбранные фильтры:", "Selected filters:" },
                { "Отправил вам сообщение", "Sent you a message" },
                { "Приглашает вас в лобби", "Invited you to a lobby" },
                { "Ускорение", "Acceleration" },
                { "ПРИНЯТО", "ACCEPTED" },
                { "Редкости", "Rarities" },
                { "Выйти из клана", "Leave clan" },
                { "Принять", "Accept" },
                { "Купить набор", "Buy a set" },
                { "Зона передвижения", "Movement area" },
                { "Наблюдатели:", "Spectators:" },
                { "Разблокирован", "Unlocked" },
                { "Передать права лидера", "Transfer leadership" },
                { "Выберите друга", "Select a friend" },
                { "Смотреть видео", "Watch video" },
                { "Набор включает:", "Set includes:" },
                { "Монеты", "Coins" },
                { "Размер точки", "Dot size" },
                { "- Присоединяется любой друг", "- Any friend can join" },
            };

        /// <summary>
        /// Holds the same entries under an ignore-case comparer, so "ГОТОВО" or "готово" still
        /// finds "Done". It is built by indexer assignment, so keys that differ only by case
        /// collapse into one entry and the later one wins; "Получить" and "получить" both give
        /// "Get". It is declared after EnglishTranslations because static initializers run in text
        /// order, and placed earlier the builder would enumerate a null table.
        /// </summary>
        private static readonly Dictionary<string, string> CaseInsensitiveTranslations =
            BuildCaseInsensitiveTranslations();

        /// <summary>
        /// Holds the entries under keys rewritten by NormalizeForLookup, with an ignore-case
        /// comparer. "Закрыто на учет\nПопробуйте позже" is therefore also stored as "Закрыто на
        /// учет Попробуйте позже", so the same label wrapped with other line breaks or spacing
        /// still matches. When two keys normalize to the same string, the later entry's value is
        /// kept.
        /// </summary>
        private static readonly Dictionary<string, string> NormalizedTranslations =
            BuildNormalizedTranslations();

        /// <summary>
        /// Reused result buffers for GetComponentsInChildren, so a pass over a scene does not
        /// allocate new lists. Because they are shared statics, their contents are only meaningful
        /// inside a single ApplyToRoot call on the main thread.
        /// </summary>
        private static readonly List<Text> LegacyTextComponents = new List<Text>();
        private static readonly List<TMP_Text> TextMeshProComponents = new List<TMP_Text>();

        /// <summary>
        /// The persistent component. EnsureInitialized treats null as "not started yet", and
        /// OnDestroy resets it to null so the next call builds a fresh one.
        /// </summary>
        private static GameLocalization instance;
        /// <summary>
        /// The language the running game translates into. It is read from preferences only in
        /// EnsureInitialized, and SetLanguage does not change it, so a new choice takes effect at
        /// the next initialization, which follows a relaunch.
        /// </summary>
        private static Language currentLanguage;
        /// <summary>
        /// True from a shown restart dialog until it is dismissed or the quit starts. It keeps
        /// DismissRestartPrompt from hiding an update panel this class did not open.
        /// </summary>
        private static bool restartPromptVisible;

        /// <summary>
        /// Stored in preferences as "ru" and "en" rather than as a number. SetLanguage accepts only
        /// these two members.
        /// </summary>
        public enum Language
        {
            Russian,
            English
        }

        /// <summary>
        /// The first read anywhere creates the component and fixes the value. Translate and ApplyTo
        /// can therefore run before any scene has started and still get a settled language.
        /// </summary>
        public static Language CurrentLanguage
        {
            get
            {
                EnsureInitialized();
                return currentLanguage;
            }
        }

        /// <summary>
        /// The language saved as the player's choice. It can differ from CurrentLanguage after
        /// SetLanguage until the game restarts.
        /// </summary>
        public static Language SelectedLanguage
        {
            get
            {
                // With no stored choice the device language decides; EnsureInitialized then saves
                // that result so it stays fixed.
                if (!PlayerPrefs.HasKey(LanguagePreferenceKey))
                    return DetectSystemLanguage();

                // An empty default stands in for a missing value, and it falls through to the
                // device-language fallback below.
                string storedLanguage = PlayerPrefs.GetString(LanguagePreferenceKey, string.Empty);
                if (storedLanguage == "ru")
                    return Language.Russian;
                if (storedLanguage == "en")
                    return Language.English;

                // Any stored value other than "ru" or "en" also falls back to the device language,
                // so a malformed preference never throws.
                return DetectSystemLanguage();
            }
        }

        /// <summary>
        /// Unity runs this before the first scene's objects wake, so the component and its
        /// sceneLoaded handler exist before the first scene finishes loading, and that scene is
        /// translated too.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void InitializeBeforeSceneLoad()
        {
            EnsureInitialized();
        }

        /// <summary>
        /// Saves a language choice and decides whether a restart is needed by comparing the choice
        /// with the language the game is already running in.
        /// </summary>
        public static void SetLanguage(Language language)
        {
            EnsureInitialized();
            // Rejects integers cast to Language. Without this check, the ternary below would save
            // any such value as "ru".
            if (language != Language.Russian && language != Language.English)
            {
                Debug.LogError($"[Localization] Unsupported language value: {language}.");
                return;
            }
            // Picking the language that is already stored does nothing, so the restart dialog is
            // not shown twice for the same choice.
            if (SelectedLanguage == language)
                return;

            // The preference is written before any dialog appears, so the choice survives even if
            // the dialog cannot be shown or the player picks "later".
            PlayerPrefs.SetString(
                LanguagePreferenceKey,
                language == Language.English ? "en" : "ru");
            PlayerPrefs.Save();

            // Choosing the running language undoes a pending change. For example, while running in
            // Russian the player picks English and the dialog appears; picking Russian again
            // before restarting stores "ru" and hides that dialog.
            if (language == currentLanguage)
            {
                DismissRestartPrompt();
                return;
            }

            // The saved choice now differs from the running language, and only a restart applies
            // it.
            ShowRestartPrompt();
        }

        /// <summary>
        /// Returns English text for a Russian UI string when English is active, or the input
        /// unchanged when no rule matches. The first rule that fits wins, so the order of the
        /// checks below decides the result for text that fits more than one rule.
        /// </summary>
        public static string Translate(string source)
        {
            // Null or empty text, Russian mode, and text without any Cyrillic letter (numbers, an
            // already English label) are returned as given. Text this method has fully turned into
            // English is therefore left alone on a later pass over the same component.
            if (string.IsNullOrEmpty(source)
                || CurrentLanguage == Language.Russian
                || !ContainsCyrillic(source))
            {
                return source;
            }

            // The exact match is tried first, then the ignore-case table. Both compare the whole
            // string.
            if (TryGetTranslation(source, out string translated))
                return translated;

            // Only text with leading or trailing whitespace, a run of whitespace, or a whitespace
            // character other than a plain space goes to the collapsed lookup. Text with only
            // single interior spaces skips it.
            if (NeedsWhitespaceNormalization(source))
            {
                string normalized = NormalizeForLookup(source);
                // An all-whitespace text normalizes to an empty string and is not looked up.
                // Example: "Закрыто на учет\r\nПопробуйте позже" collapses to "Закрыто на учет
                // Попробуйте позже" and finds "Temporarily closed\nPlease try again later".
                if (normalized.Length > 0
                    && NormalizedTranslations.TryGetValue(normalized, out translated))
                {
                    return translated;
                }
            }

            // These prefixes are tried before the suffix rules below, so "BELTEVEL купил за 100
            // рублей" becomes "BELTEVEL bought for 100 рублей" rather than being caught by the "
            // рублей" rule. Each copies its remainder unchanged.
            if (TryTranslatePrefix(source, "BELTEVEL купил за ", out translated)
                || TryTranslatePrefix(
                    source,
                    "Игрок станет лидером клана,",
                    out translated)
                || TryTranslatePrefix(source, "Игр сыграно: ", out translated)
                || TryTranslatePrefix(source, "Игры сыграно: ", out translated))
            {
                return translated;
            }

            // The indexer reads the English prefix from the table, so this key must stay in
            // EnglishTranslations or the line throws KeyNotFoundException. The text after the
            // prefix is appended as it is.
            const string banCheckPrefix = "Ошибка проверки бана: ";
            // This is an ordinal, case-sensitive match, unlike the ignore-case prefix helpers
            // further down.
            if (source.StartsWith(banCheckPrefix, StringComparison.Ordinal))
                return EnglishTranslations[banCheckPrefix] + source.Substring(banCheckPrefix.Length);

            const string updateStatusPrefix = "Готово, статус: ";
            if (source.StartsWith(updateStatusPrefix, StringComparison.Ordinal))
                return EnglishTranslations[updateStatusPrefix] + source.Substring(updateStatusPrefix.Length);

            // Only the ending is translated, and the lines before it are kept: "Player1\nза
            // наибольшее количество убийств" becomes "Player1\nfor the most kills".
            const string mostKillsSuffix = "\nза наибольшее количество убийств";
            if (source.EndsWith(mostKillsSuffix, StringComparison.Ordinal))
                return source.Substring(0, source.Length - mostKillsSuffix.Length) + "\nfor the most kills";

            // The prefix includes the opening parenthesis, so the room name and closing
            // parenthesis after it are copied unchanged: "Онлайн (комната: Alpha)" becomes "Online
            // (room: Alpha)". A bare "Онлайн" was already matched by the table above.
            const string onlinePrefix = "Онлайн (комната: ";
            if (source.StartsWith(onlinePrefix, StringComparison.Ordinal))
                return "Online (room: " + source.Substring(onlinePrefix.Length);

            const string awayPrefix = "Отошёл (комната: ";
            if (source.StartsWith(awayPrefix, StringComparison.Ordinal))
                return "Away (room: " + source.Substring(awayPrefix.Length);

            // The team name before the suffix goes back through Translate, so "Спецназ ПОБЕДИЛИ!"
            // becomes "Counter-Terrorists WIN!". The recursion ends because each call receives a
            // strictly shorter string.
            const string winSuffix = " ПОБЕДИЛИ!";
            if (source.EndsWith(winSuffix, StringComparison.Ordinal))
                return Translate(source.Substring(0, source.Length - winSuffix.Length)) + " WIN!";

            // The check includes the closing bold tag, so it only applies when a bold part ends
            // right before the verb. Only " купил" is cut, so the tag is kept: "<b>Knife</b>
            // купил" becomes "<b>Knife</b> bought".
            const string skinBoughtSuffix = "</b> купил";
            if (source.EndsWith(skinBoughtSuffix, StringComparison.Ordinal))
                return source.Substring(0, source.Length - " купил".Length) + " bought";

            const string skinUnlistedSuffix = "</b> снял с продажи";
            if (source.EndsWith(skinUnlistedSuffix, StringComparison.Ordinal))
                return source.Substring(0, source.Length - " снял с продажи".Length) + " removed from sale";

            // Replace changes every occurrence of the marker and leaves the text around it,
            // including the colour tag and the price, as it was.
            const string skinBoughtForMarker = "</b> за <color=";
            if (source.Contains(skinBoughtForMarker))
                return source.Replace(skinBoughtForMarker, "</b> for <color=");

            const string skinListedForMarker = "</b> выставил за <color=";
            if (source.Contains(skinListedForMarker))
                return source.Replace(skinListedForMarker, "</b> listed for <color=");

            // Any text that ends in a space and a lone "с" matches here: "15 с" becomes "15 sec".
            // The markup rules above have already claimed their texts before this broad ending is
            // tested.
            const string secondsSuffix = " с";
            if (source.EndsWith(secondsSuffix, StringComparison.Ordinal))
                return source.Substring(0, source.Length - secondsSuffix.Length) + " sec";

            const string realMatchesSuffix = " (реальных)";
            if (source.EndsWith(realMatchesSuffix, StringComparison.Ordinal))
                return source.Substring(0, source.Length - realMatchesSuffix.Length) + " (real)";

            // Like the endings around it, only the unit word is replaced and the amount before it
            // is kept: "250 золота" becomes "250 gold".
            const string goldSuffix = " золота";
            if (source.EndsWith(goldSuffix, StringComparison.Ordinal))
                return source.Substring(0, source.Length - goldSuffix.Length) + " gold";

            const string rublesSuffix = " рублей";
            if (source.EndsWith(rublesSuffix, StringComparison.Ordinal))
                return source.Substring(0, source.Length - rublesSuffix.Length) + " rubles";

            const string piecesSuffix = " шт";
            if (source.EndsWith(piecesSuffix, StringComparison.Ordinal))
                return source.Substring(0, source.Length - piecesSuffix.Length) + " pcs";

            // The start is matched ignoring case, so "Осталось" also qualifies. "рекламм" is
            // replaced before "реклам" because in the other order "рекламм" would become "adsм".
            // Example: "осталось 3/5 рекламм" becomes "Remaining 3/5 ads".
            if (source.StartsWith("осталось", StringComparison.OrdinalIgnoreCase))
            {
                return ("Remaining" + source.Substring("осталось".Length))
                    .Replace("рекламм", "ads")
                    .Replace("реклам", "ads");
            }

            // TryTranslatePrefix only decides whether this rule applies. The result is rebuilt
            // with the remainder translated again, so "Карта: Случайная карта" becomes "Map:
            // Random map".
            const string rankMapPrefix = "Карта: ";
            if (TryTranslatePrefix(source, rankMapPrefix, out translated))
                return EnglishTranslations[rankMapPrefix] + Translate(source.Substring(rankMapPrefix.Length));

            // The error detail is translated recursively: "Ошибка: Нет соединения с сервером"
            // becomes "Error: Could not connect to the server". Details with no translation stay
            // in Russian after the English prefix.
            const string errorPrefix = "Ошибка: ";
            if (source.StartsWith(errorPrefix, StringComparison.Ordinal))
                return EnglishTranslations[errorPrefix] + Translate(source.Substring(errorPrefix.Length));

            // The first matching prefix wins. Rank prefixes go through TryTranslatePrefixValue, so
            // the rank name is translated too: "Ваше звание: Ветеран" becomes "Your rank:
            // Veteran". The other prefixes keep the remainder as it is: "Пинг: 45" becomes "Ping:
            // 45".
            if (TryTranslatePrefixValue(source, "Ваше звание: ", out translated)
                || TryTranslatePrefixValue(source, "Текущее звание: ", out translated)
                || TryTranslatePrefixValue(source, "Макс. звание: ", out translated)
                || TryTranslatePrefixValue(source, "Звание сейчас: ", out translated)
                || TryTranslatePrefix(source, "Текущий MMR: ", out translated)
                || TryTranslatePrefix(source, "Макс. MMR: ", out translated)
                || TryTranslatePrefix(source, "Мин. MMR: ", out translated)
                || TryTranslatePrefix(source, "Ошибка парсинга JSON: ", out translated)
                || TryTranslatePrefix(
                    source,
                    "Ошибка загрузки профиля пользователя: ",
                    out translated)
                || TryTranslatePrefix(source, "Ошибка загрузки фона профиля: ", out translated)
                || TryTranslatePrefix(source, "Подписчики: ", out translated)
                || TryTranslatePrefix(source, "Игр сыграно: ", out translated)
                || TryTranslatePrefix(source, "Игры сыграно: ", out translated)
                || TryTranslatePrefix(source, "Платформа: ", out translated)
                || TryTranslatePrefix(source, "Россия: ", out translated)
                || TryTranslatePrefix(source, "📊 Доступных серверов: ", out translated)
                || TryTranslatePrefix(source, "Пинг: ", out translated)
                || TryTranslatePrefix(source, "Доступных серверов: ", out translated)
                || TryTranslatePrefix(source, "Создатель: ", out translated)
                || TryTranslatePrefix(source, "Макс. кол-во игроков: ", out translated)
                || TryTranslatePrefix(source, "Лимит времени: ", out translated)
                || TryTranslatePrefix(source, "Имя комнаты: ", out translated)
                || TryTranslatePrefix(source, "Сброс лимита: ", out translated)
                || TryTranslatePrefix(
                    source,
                    "Недостаточно рублей! Не хватает ",
                    out translated)
                || TryTranslatePrefix(
                    source,
                    "Недостаточно средств (Требуется: ",
                    out translated))
            {
                // The funds message has a second Russian phrase inside its remainder, which is
                // fixed afterwards: "Недостаточно средств (Требуется: 100, У вас: 40)" becomes
                // "Not enough funds (Required: 100, You have: 40)".
                if (source.StartsWith("Недостаточно средств (Требуется: ", StringComparison.Ordinal))
                    return translated.Replace(", У вас: ", ", You have: ");
                // The minutes unit is fixed the same way: "Лимит времени: 10 мин" becomes "Time
                // limit: 10 min".
                if (source.StartsWith("Лимит времени: ", StringComparison.Ordinal))
                    return translated.Replace(" мин", " min");
                return translated;
            }

            // These English prefixes are written here rather than read from the table, and the
            // rest of the text is copied: "Участников: 12" becomes "Members: 12", and "Участников
            // 8/10" becomes "Players 8/10".
            if (TryTranslateCount(source, "Участников: ", "Members: ", out translated)
                || TryTranslateCount(source, "Онлайн: ", "Online: ", out translated)
                || TryTranslateCount(source, "Товаров: ", "Items: ", out translated)
                || TryTranslateCount(source, "Друзей: ", "Friends: ", out translated)
                || TryTranslateCount(source, "Участники: ", "Players: ", out translated)
                || TryTranslateCount(source, "Участников ", "Players ", out translated))
            {
                // A friends count can carry an online word after the number: "Друзей: 3 онлайн"
                // becomes "Friends: 3 online".
                if (source.StartsWith("Друзей: ", StringComparison.Ordinal)
                    && translated.Contains(" онлайн"))
                {
                    translated = translated.Replace(" онлайн", " online");
                }
                return translated;
            }

            // This is the last rule, for counts followed by the word for offers.
            if (TryTranslateOfferCount(source, out translated))
                return translated;

            // No rule matched, so the Russian text is shown unchanged rather than blanked.
            return source;
        }

        /// <summary>
        /// Looks for a character in any of the four Unicode Cyrillic blocks. One such character is
        /// enough, so mixed text like "HEX код" counts as Russian and goes through the lookups.
        /// </summary>
        private static bool ContainsCyrillic(string source)
        {
            for (int index = 0; index < source.Length; index++)
            {
                char character = source[index];
                // The ranges are Cyrillic, Cyrillic Supplement, Cyrillic Extended-A and Cyrillic
                // Extended-B, in that order.
                if ((character >= '\u0400' && character <= '\u04ff')
                    || (character >= '\u0500' && character <= '\u052f')
                    || (character >= '\u2de0' && character <= '\u2dff')
                    || (character >= '\ua640' && character <= '\ua69f'))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Swaps a prefix matched without regard to case for a fixed English prefix and copies the
        /// rest. Cutting at prefix.Length is correct because ordinal ignore-case matching compares
        /// character by character, so the matched start is exactly that long.
        /// </summary>
        private static bool TryTranslateCount(
            string source,
            string prefix,
            string translatedPrefix,
            out string translated)
        {
            if (source.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                translated = translatedPrefix + source.Substring(prefix.Length);
                return true;
            }

            translated = null;
            return false;
        }

        /// <summary>
        /// Handles "&lt;number&gt; ПРЕДЛОЖЕНИЙ" for any count and keeps the digits as written: "250
        /// предложений" becomes "250 OFFERS".
        /// </summary>
        private static bool TryTranslateOfferCount(string source, out string translated)
        {
            const string suffix = " ПРЕДЛОЖЕНИЙ";
            if (source.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                string countText = source.Substring(0, source.Length - suffix.Length);
                // The count must parse as an Int32 in invariant culture. NumberStyles.Integer
                // allows surrounding spaces and a sign, so "+5 ПРЕДЛОЖЕНИЙ" passes, while words or
                // values above Int32.MaxValue fail and the text is returned unchanged.
                if (int.TryParse(
                    countText,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out _))
                {
                    translated = countText + " OFFERS";
                    return true;
                }
            }

            translated = null;
            return false;
        }

        /// <summary>
        /// A prefix rule whose English prefix comes from the table under the same key. If that key
        /// is missing, the rule never matches, even when the text starts with it.
        /// </summary>
        private static bool TryTranslatePrefix(
            string source,
            string sourcePrefix,
            out string translated)
        {
            // The match ignores case, so "игр сыграно: 3" is handled like "Игр сыграно: 3" and
            // gets the same English prefix.
            if (source.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase)
                && EnglishTranslations.TryGetValue(sourcePrefix, out string translatedPrefix))
            {
                translated = translatedPrefix + source.Substring(sourcePrefix.Length);
                return true;
            }

            translated = null;
            return false;
        }

        /// <summary>
        /// Works like TryTranslatePrefix, but the remainder also goes through Translate. It is
        /// meant for prefixes followed by a value that is itself a table entry; a remainder with no
        /// translation comes back unchanged.
        /// </summary>
        private static bool TryTranslatePrefixValue(
            string source,
            string sourcePrefix,
            out string translated)
        {
            if (source.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase)
                && EnglishTranslations.TryGetValue(sourcePrefix, out string translatedPrefix))
            {
                // The recursion works on the shorter remainder, so it ends even if that remainder
                // also starts with a known prefix.
                translated = translatedPrefix + Translate(source.Substring(sourcePrefix.Length));
                return true;
            }

            translated = null;
            return false;
        }

        /// <summary>
        /// Opens the restart dialog through NoticeManager. When no manager or dialog is available
        /// it only logs; the choice is already saved and takes effect at the next launch anyway.
        /// </summary>
        private static void ShowRestartPrompt()
        {
            // If this returns early, restartPromptVisible stays false, so a later revert in
            // SetLanguage does not try to hide anything.
            NoticeManager noticeManager = NoticeManager.Resolve();
            if (noticeManager == null)
            {
                Debug.LogError(
                    "[Localization] Language saved, but the restart dialog is unavailable because "
                    + "NoticeManager is not active.");
                return;
            }

            // CanShowUpdatePanel is checked first, so a manager without the dialog set up never
            // receives a ShowUpdatePanel call.
            if (!noticeManager.CanShowUpdatePanel)
            {
                Debug.LogError(
                    "[Localization] Language saved, but the restart dialog is not configured in the "
                    + "active NoticeManager.");
                return;
            }

            // The texts are passed in Russian, and each of them is also a key in the table.
            // Accepting calls RestartForLanguageChange and declining calls DismissRestartPrompt.
            noticeManager.ShowUpdatePanel(
                "Смена языка",
                "Чтобы применить выбранный язык, перезапустите игру.",
                null,
                "Перезапустить",
                "Позже",
                true,
                RestartForLanguageChange,
                DismissRestartPrompt);
            // Set only after the dialog was requested, so DismissRestartPrompt can later close
            // this panel if the player reverts the choice.
            restartPromptVisible = true;
        }

        /// <summary>
        /// Hides the restart dialog, but only if this class opened it.
        /// </summary>
        private static void DismissRestartPrompt()
        {
            // Without a dialog of ours on screen, the update panel is left alone even if
            // NoticeManager is showing it for some other purpose.
            if (!restartPromptVisible)
                return;

            // The flag is cleared before HideUpdatePanel, so any further call to this method,
            // whether from the dialog's callback or from SetLanguage, returns at the guard.
            restartPromptVisible = false;
            NoticeManager noticeManager = NoticeManager.Resolve();
            if (noticeManager != null)
                noticeManager.HideUpdatePanel();
        }

        /// <summary>
        /// Quits rather than relaunching, and EnsureInitialized reads the saved language on the
        /// next start. PlayerPrefs.Save is repeated so the choice is on disk before the process
        /// ends. Unity ignores Application.Quit in the Editor.
        /// </summary>
        private static void RestartForLanguageChange()
        {
            restartPromptVisible = false;
            PlayerPrefs.Save();
            Application.Quit();
        }

        /// <summary>
        /// The exact lookup runs before the ignore-case one, so an exact key wins when several keys
        /// differ only by case.
        /// </summary>
        private static bool TryGetTranslation(string source, out string translated)
        {
            return EnglishTranslations.TryGetValue(source, out translated)
                || CaseInsensitiveTranslations.TryGetValue(source, out translated);
        }

        private static Dictionary<string, string> BuildCaseInsensitiveTranslations()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in EnglishTranslations)
                result[pair.Key] = pair.Value;
            return result;
        }

        /// <summary>
        /// Each key is normalized before insertion, so a lookup has to normalize the incoming text
        /// the same way before it can match.
        /// </summary>
        private static Dictionary<string, string> BuildNormalizedTranslations()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in EnglishTranslations)
                result[NormalizeForLookup(pair.Key)] = pair.Value;
            return result;
        }

        /// <summary>
        /// Returns true when collapsing whitespace would change the text: whitespace at either end,
        /// two whitespace characters in a row, or any whitespace that is not a plain space, such as
        /// a newline or tab. "Игр сыграно" returns false, while "Игр\nсыграно" and "Игр  сыграно"
        /// return true.
        /// </summary>
        private static bool NeedsWhitespaceNormalization(string source)
        {
            bool previousWasSpace = false;
            for (int index = 0; index < source.Length; index++)
            {
                char character = source[index];
                if (char.IsWhiteSpace(character))
                {
                    bool enclosingSpace =
                        index == 0 || index == source.Length - 1 || character != ' ';
                    // The first qualifying character is enough, so the scan stops there instead of
                    // reading the rest of the string.
                    if (enclosingSpace || previousWasSpace)
                        return true;
                    previousWasSpace = true;
                }
                else
                {
                    previousWasSpace = false;
                }
            }
            return false;
        }

        /// <summary>
        /// Trims both ends and turns every run of whitespace into one plain space in a single pass:
        /// "  Готово,\n\tстатус " becomes "Готово, статус". An empty or all-whitespace input gives
        /// an empty string.
        /// </summary>
        private static string NormalizeForLookup(string source)
        {
            var result = new StringBuilder(source.Length);
            bool pendingSpace = false;
            foreach (char character in source)
            {
                if (char.IsWhiteSpace(character))
                {
                    // A space is only queued once some text has been written, which drops leading
                    // whitespace.
                    pendingSpace = result.Length > 0;
                    continue;
                }

                // A queued space is written only before the next non-space character, so trailing
                // whitespace never reaches the result.
                if (pendingSpace)
                {
                    result.Append(' ');
                    pendingSpace = false;
                }
                result.Append(character);
            }
            return result.ToString();
        }

        /// <summary>
        /// Assigns the translated text and ignores a null component. Translate returns null or
        /// empty input unchanged.
        /// </summary>
        public static void SetLocalizedText(Text text, string source)
        {
            if (text != null)
                text.text = Translate(source);
        }

        /// <summary>
        /// TextMeshPro counterpart of the overload above, with the same null handling.
        /// </summary>
        public static void SetLocalizedText(TMP_Text text, string source)
        {
            if (text != null)
                text.text = Translate(source);
        }

        /// <summary>
        /// Formats after translating, so the translation keeps whatever placeholders the Russian
        /// template had.
        /// </summary>
        public static void SetLocalizedTextFormat(Text text, string sourceFormat, params object[] arguments)
        {
            if (text != null)
                text.text = TranslateFormat(sourceFormat, arguments);
        }

        /// <summary>
        /// TextMeshPro counterpart of the format overload above.
        /// </summary>
        public static void SetLocalizedTextFormat(TMP_Text text, string sourceFormat, params object[] arguments)
        {
            if (text != null)
                text.text = TranslateFormat(sourceFormat, arguments);
        }

        /// <summary>
        /// Looks up the template before filling it, so the table key is the template with its
        /// placeholders: "Страница {0} / {1}" with 2 and 5 gives "Page 2 / 5". Invariant culture
        /// makes numbers use a dot as the decimal separator whatever the device locale.
        /// </summary>
        public static string TranslateFormat(string sourceFormat, params object[] arguments)
        {
            // A null template gives null and a null argument array is replaced by an empty one.
            // string.Format throws FormatException when the translated template has braces that
            // are not valid placeholders, or refers to more arguments than were given.
            return sourceFormat == null
                ? null
                : string.Format(CultureInfo.InvariantCulture, Translate(sourceFormat), arguments ?? Array.Empty<object>());
        }

        /// <summary>
        /// Keeps a single component: a second copy destroys its own GameObject before it subscribes
        /// to anything.
        /// </summary>
        private void Awake()
        {
            // The same component seen again, for example when EnsureInitialized has already
            // assigned it, passes through without being destroyed.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            // The object survives scene changes, so the sceneLoaded subscription lasts for the
            // whole session.
            DontDestroyOnLoad(gameObject);
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        /// <summary>
        /// Only the registered instance unsubscribes and clears the static; a duplicate destroyed
        /// in Awake never subscribed.
        /// </summary>
        private void OnDestroy()
        {
            if (instance != this)
                return;

            SceneManager.sceneLoaded -= HandleSceneLoaded;
            instance = null;
        }

        /// <summary>
        /// Runs on every scene load, additive loads included, and defers the pass with a coroutine
        /// on this persistent object so it is not stopped by the scene change.
        /// </summary>
        private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            StartCoroutine(ApplyAfterSceneInitialization(scene));
        }

        /// <summary>
        /// The Scene value is captured for this call, so several scenes loaded together are each
        /// handled by their own coroutine.
        /// </summary>
        private System.Collections.IEnumerator ApplyAfterSceneInitialization(Scene scene)
        {
            // Waits one frame so objects in the new scene have run their own Awake and Start and
            // set their text before it is translated.
            yield return null;
            // The scene may have been unloaded during that frame, so a stale Scene handle is
            // skipped.
            if (scene.IsValid() && scene.isLoaded)
                ApplyToScene(scene);
        }

        /// <summary>
        /// Creates the component once; while instance is set, further calls return at once, so
        /// callers can invoke this freely.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (instance != null)
                return;

            // The language is fixed here, and later SetLanguage calls do not change it until this
            // runs again.
            currentLanguage = SelectedLanguage;

            // On the first run the detected device language is saved, so a later change of device
            // language does not switch the game.
            if (!PlayerPrefs.HasKey(LanguagePreferenceKey))
            {
                PlayerPrefs.SetString(
                    LanguagePreferenceKey,
                    currentLanguage == Language.English ? "en" : "ru");
                PlayerPrefs.Save();
            }

            // AddComponent on this new, active object runs Awake before it returns. Awake
            // registers instance and the sceneLoaded handler, and the assignment on the next line
            // stores the same component.
            var localization = new GameObject("GameLocalization");
            instance = localization.AddComponent<GameLocalization>();
            DontDestroyOnLoad(localization);
        }

        /// <summary>
        /// A Russian device language gives Russian; any other system language, Unknown included,
        /// gives English.
        /// </summary>
        private static Language DetectSystemLanguage()
        {
            return Application.systemLanguage == SystemLanguage.Russian
                ? Language.Russian
                : Language.English;
        }

        /// <summary>
        /// Translates every scene that is currently loaded, skipping handles that are invalid or
        /// still loading.
        /// </summary>
        private static void ApplyToLoadedScenes()
        {
            for (int index = 0; index < SceneManager.sceneCount; index++)
            {
                Scene scene = SceneManager.GetSceneAt(index);
                if (scene.IsValid() && scene.isLoaded)
                    ApplyToScene(scene);
            }
        }

        /// <summary>
        /// Translates an object tree created after its scene was loaded, which the scene-load pass
        /// does not reach. It does nothing for a null root or when Russian is active.
        /// </summary>
        public static void ApplyTo(GameObject root)
        {
            if (root == null || CurrentLanguage != Language.English)
                return;

            ApplyToRoot(root);
        }

        /// <summary>
        /// Translates every root object of the scene and, through ApplyToRoot, all of their
        /// descendants.
        /// </summary>
        private static void ApplyToScene(Scene scene)
        {
            if (CurrentLanguage != Language.English)
                return;

            foreach (GameObject root in scene.GetRootGameObjects())
                ApplyToRoot(root);
        }

        /// <summary>
        /// Rewrites in place the text of every legacy Text and TextMeshPro component under root.
        /// Inactive components are included, so panels opened later are already translated.
        /// </summary>
        private static void ApplyToRoot(GameObject root)
        {
            // The shared buffer is cleared before each search, so it never carries components from
            // an earlier root.
            LegacyTextComponents.Clear();
            // Passing true includes inactive objects in the search, and root's own components are
            // included as well as those of its children.
            root.GetComponentsInChildren(true, LegacyTextComponents);
            foreach (Text text in LegacyTextComponents)
            {
                // A component destroyed since the search compares equal to null in Unity and is
                // skipped.
                if (text != null)
                    text.text = Translate(text.text);
            }

            TextMeshProComponents.Clear();
            // TextMeshPro components are collected separately because they do not derive from the
            // legacy Text class.
            root.GetComponentsInChildren(true, TextMeshProComponents);
            foreach (TMP_Text text in TextMeshProComponents)
            {
                if (text != null)
                    text.text = Translate(text.text);
            }

            // The buffers are cleared after use so these statics do not keep references to
            // components of an unloaded scene.
            LegacyTextComponents.Clear();
            TextMeshProComponents.Clear();
        }
    }
}
