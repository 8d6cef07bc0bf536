using System;
using System.Xml.Serialization;

namespace OFDPlatformPlugin.OFDData.KKTResponse
{
    /// <summary>
    /// Данные ккт
    /// </summary>
    public class Kkt
    {
        /// <summary>
        /// Номер ккт
        /// </summary>
        public String kktNumber { get; set; }
        /// <summary>
        /// Адрес торговой точки
        /// </summary>
        public String retailAddress { get; set; }
        /// <summary>
        /// Состояние
        /// </summary>
        public String kktCheckState { get; set; }
        /// <summary>
        /// Номер для регистрации
        /// </summary>
        public String kktRegNumber { get; set; }
        /// <summary>
        /// Имя ккт
        /// </summary>
        public String kktName { get; set; }
        /// <summary>
        /// Дата регистрации
        /// </summary>
        public DateTime kktRegDate { get; set; }
        /// <summary>
        /// Дата проверки
        /// </summary>
        public DateTime kktCheckFNSDate { get; set; }
        /// <summary>
        /// Фискальный номер
        /// </summary>
        public String kktFN { get; set; }
        /// <summary>
        /// Модель
        /// </summary>
        public String kktModel { get; set; }
    }

    /// <summary>
    /// Ветви организации
    /// </summary>
    public class Branch
    {
        /// <summary>
        /// Id ветви
        /// </summary>
        public Int32 branchId { get; set; }
        /// <summary>
        /// Имя ветви
        /// </summary>
        public String branchName { get; set; }
        /// <summary>
        /// Прочие ветви
        /// </summary>
        public Branch[] branches { get; set; }
        /// <summary>
        /// Ккт
        /// </summary>
        public Kkt[] kkts { get; set; }
    }

    /// <summary>
    /// Список организаций клиента
    /// </summary>
    public class KktList
    {
        /// <summary>
        /// Имя организации
        /// </summary>
        public String orgName { get; set; }
        /// <summary>
        /// Номер налогоплательщика
        /// </summary>
        public String orgInn { get; set; }
        /// <summary>
        /// Код причины постановки
        /// </summary>
        public Int64 OrgKpp { get; set; }
        /// <summary>
        /// Ветка
        /// </summary>
        public Branch[] orgBranches { get; set; }
    }

    /// <summary>
    /// Данные от сервера с кассами
    /// </summary>
    public class KKTSData
    {
        
        /// <summary>
        /// Кккт
        /// </summary>
        public KktList kktList { get; set; }
    }
}
