using System;
using System.Xml.Serialization;

namespace OFDPlatformPlugin.OFDData.ReceiptsResponse
{
    /// <summary>
    /// Хранит данные об итеме чека
    /// </summary>
    [XmlRoot("TransactionBlock")]
    public class Item 
    {
        /// <summary>
        /// Количество
        /// </summary>
        public Int32 quantity { get; set; }
        /// <summary>
        /// Тип НДС
        /// </summary>
        public Int32 ndsNo { get; set; }
        /// <summary>
        /// Цена
        /// </summary>
        public Int32 price { get; set; }
        /// <summary>
        /// Имя
        /// </summary>
        public String name { get; set; }
        /// <summary>
        /// Сумма
        /// </summary>
        public Int32 sum { get; set; }
        /// <summary>
        /// Модификатор
        /// </summary>
        public Object[] modifiers { get; set; }
        /// <summary>
        /// Тип продукта
        /// </summary>
        public Int32 productType { get; set; }
        /// <summary>
        /// Тип оплаты
        /// </summary>
        public Int32 paymentType { get; set; }
    }

    /// <summary>
    /// Хранит данные о чеке
    /// </summary>
    [XmlRoot("TransactionBlock")]
    public class Receipt
    {
        /// <summary>
        /// Сумма возмещения
        /// </summary>
        public Int32 provisionSum { get; set; }
        /// <summary>
        /// Смена
        /// </summary>
        public Int32 shiftNumber { get; set; }
        /// <summary>
        /// Фискальный номер
        /// </summary>
        public String fiscalDriveNumber { get; set; }
        /// <summary>
        /// Модификатор
        /// </summary>
        public Object[] modifiers { get; set; }
        /// <summary>
        /// Оператор чека
        /// </summary>
        public String @operator { get; set; }
        /// <summary>
        /// Id
        /// </summary>
        public Int64 rqId { get; set; }
        /// <summary>
        /// Номер запроса
        /// </summary>
        public Int32 requestNumber { get; set; }
        /// <summary>
        /// Электронная сумма
        /// </summary>
        public Int32 ecashTotalSum { get; set; }
        /// <summary>
        /// Фискальный номер документа
        /// </summary>
        public Int32 fiscalDocumentNumber { get; set; }
        /// <summary>
        /// Тип налогообложения
        /// </summary>
        public Int32 taxationType { get; set; }
        /// <summary>
        /// Тип НДС
        /// </summary>
        public Int32 ndsNo { get; set; }
        /// <summary>
        /// Клиентский ИНН
        /// </summary>
        public String userInn { get; set; }
        /// <summary>
        /// Сумма в кредит
        /// </summary>
        public Int32 creditSum { get; set; }
        /// <summary>
        /// Ккт id
        /// </summary>
        public String kktRegId { get; set; }
        /// <summary>
        /// Имя ккт
        /// </summary>
        public String kktName { get; set; }
        /// <summary>
        /// Дата чека
        /// </summary>
        public String receiptDate { get; set; }
        /// <summary>
        /// Код чека
        /// </summary>
        public Int32 receiptCode { get; set; }
        /// <summary>
        /// Дата запроса
        /// </summary>
        public String rqDate { get; set; }
        /// <summary>
        /// Общая сумма оплаты наличными
        /// </summary>
        public Int32 cashTotalSum { get; set; }
        /// <summary>
        /// Общая сумма
        /// </summary>
        public Int32 totalSum { get; set; }
        /// <summary>
        /// Сторнированные позиции
        /// </summary>
        public Object[] stornoItems { get; set; }
        /// <summary>
        /// Фискальный признак
        /// </summary>
        public Int64 fiscalSign { get; set; }
        /// <summary>
        /// Тип действия
        /// </summary>
        public Int32 operationType { get; set; }
        /// <summary>
        /// Сумма предоплаты
        /// </summary>
        public Int32 prepaidSum { get; set; }
        /// <summary>
        /// Клиент
        /// </summary>
        public String user { get; set; }
        /// <summary>
        /// Итемы чека
        /// </summary>
        [XmlIgnore]
        public Item[] items { get; set; }
    }

    /// <summary>
    /// Хранит данные о чеках
    /// </summary>
    public class ReceiptData
    {
        /// <summary>
        /// Чеки
        /// </summary>
        public Receipt[] receipts { get; set; }
    }
}
