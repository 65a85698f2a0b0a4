using Data.Abstractions;

namespace Get.Front.SamplePlugin.Abstractions
{
    /// <summary>
    /// Интерфейс для работы с логгером основного метода плагина
    /// </summary>
    internal interface IPluginLogger : ILoggerService
    {
        #region Info
        /// <summary>
        /// Вывод информационного уровня логов
        /// </summary>
        /// <param name="format">Формат информации</param>
        /// <param name="arg">Дополнительная информация</param>
        void InfoFormat(string format, object arg);

        /// <summary>
        /// Вывод информационного уровня логов
        /// </summary>
        /// <param name="format">Формат информации</param>
        /// <param name="arg0">Дополнительная информация</param>
        /// <param name="arg1">Дополнительная информация 2</param>
        void InfoFormat(string format, object arg0, object arg1);

        /// <summary>
        /// Вывод информационного уровня логов
        /// </summary>
        /// <param name="format">Формат информации</param>
        /// <param name="arg0">Дополнительная информация</param>
        /// <param name="arg1">Дополнительная информация 2</param>
        /// <param name="arg2">Дополнительная информация 3</param>
        void InfoFormat(string format, object arg0, object arg1, object arg2);

        /// <summary>
        /// Вывод информационного уровня логов
        /// </summary>
        /// <param name="format">Формат информации</param>
        /// <param name="args">Дополнительная информация</param>
        void InfoFormat(string format, params object[] args);
        #endregion Info

        #region Warn
        /// <summary>
        /// Вывод предупреждающего уровня логов
        /// </summary>
        /// <param name="format">Формат информации</param>
        /// <param name="arg">Дополнительная информация</param>
        void WarnFormat(string format, object arg);

        /// <summary>
        /// Вывод предупреждающего уровня логов
        /// </summary>
        /// <param name="format">Формат информации</param>
        /// <param name="arg0">Дополнительная информация</param>
        /// <param name="arg1">Дополнительная информация 2</param>
        void WarnFormat(string format, object arg0, object arg1);

        /// <summary>
        /// Вывод предупреждающего уровня логов
        /// </summary>
        /// <param name="format">Формат информации</param>
        /// <param name="arg0">Дополнительная информация</param>
        /// <param name="arg1">Дополнительная информация 2</param>
        /// <param name="arg2">Дополнительная информация 3</param>
        void WarnFormat(string format, object arg0, object arg1, object arg2);

        /// <summary>
        /// Вывод предупреждающего уровня логов
        /// </summary>
        /// <param name="format">Формат информации</param>
        /// <param name="args">Дополнительная информация</param>
        void WarnFormat(string format, params object[] args);
        #endregion Warn

        #region Error
        /// <summary>
        /// Вывод уровня ошибок логов
        /// </summary>
        /// <param name="format">Формат информации</param>
        /// <param name="arg">Дополнительная информация</param>
        void ErrorFormat(string format, object arg);

        /// <summary>
        /// Вывод уровня ошибок логов
        /// </summary>
        /// <param name="format">Формат информации</param>
        /// <param name="arg0">Дополнительная информация</param>
        /// <param name="arg1">Дополнительная информация 2</param>
        void ErrorFormat(string format, object arg0, object arg1);

        /// <summary>
        /// Вывод уровня ошибок логов
        /// </summary>
        /// <param name="format">Формат информации</param>
        /// <param name="arg0">Дополнительная информация</param>
        /// <param name="arg1">Дополнительная информация 2</param>
        /// <param name="arg2">Дополнительная информация 3</param>
        void ErrorFormat(string format, object arg0, object arg1, object arg2);

        /// <summary>
        /// Вывод уровня ошибок логов
        /// </summary>
        /// <param name="format">Формат информации</param>
        /// <param name="args">Дополнительная информация</param>
        void ErrorFormat(string format, params object[] args);
        #endregion Error
    }
}
