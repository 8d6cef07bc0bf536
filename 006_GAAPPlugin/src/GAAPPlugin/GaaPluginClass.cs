/*
 * Turns a stream of receipt text from the cash register into one XML transaction block per
 * receipt. ProcessData decodes each byte chunk, joins it to text left over from the previous call,
 * and cuts the result at every "Table" marker. Each complete receipt goes to GetInfoFromLine,
 * which writes header, subtotal and payment fields into the shared block and calls SetItems for
 * staff and item lines. The finished XML is raised through OnDataReady, and failures through
 * OnPosError. The last, possibly incomplete receipt waits in main_text for the next chunk.
 */
using ForwardContracts;
using DRAREREX.Misc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;



namespace GAAPPlugin
{
    public class GaaPluginClass : IPosPlugin2
    {
        private const string TABLE = "Table";
        private const string SUBTOTAL = "SubTotal";
        private const string VALUE_PARAM = "Value";
        private const string CHANGE = "Change";
        private const string TENDER = "Tender";
        private const string STAFF = "Staff";
        private const string CREDIT_CARD = "Credit_card";
        private const int SUBTOTAL_COUNT = 10;
        private const int CHANGE_COUNT = 12;
        private const int TENDER_COUNT = 12;
        private const int CREDIT_CARD_COUNT = 19;
        private const int FUNCTION_NUMBER = 1;
        private const string FUNCTION_NAME = "Info";

        /// <summary>
        /// Holds the unfinished receipt text, prepended to the next chunk while append is set.
        /// </summary>
        private string main_text = string.Empty;
        private string all_data = string.Empty;
        /// <summary>
        /// Событие возникает, когда плагин перехватывает данные
        /// </summary>
        public event EventHandler<DataReadyEventArgs> OnDataReady;

        /// <summary>
        /// Событие возникает, когда плагин иницирует ответ в ККМ
        /// </summary>
        public event EventHandler<ResponseEventArgs> OnResponse;

        /// <summary>
        /// Событие возникает, когда при вызове плагина из ККМ возникла ошибка
        /// </summary>
        public event EventHandler<PosErrorEventArgs> OnPosError;
        /// <summary>
        /// True while main_text holds text that the next ProcessData call must prepend.
        /// </summary>
        bool append = false;

        /// <summary>
        /// The receipt being built. ProcessData must create it before GetInfoFromLine and SetItems
        /// write into it.
        /// </summary>
        private TransactionBlock block;
        /// <summary>
        /// Обрабатывает входной поток информации, полученный из ККМ и generate XML анализируемой инофрмации. Сгенерированный XML передается подписчику события <see cref="OnDataReady"/>
        /// </summary>
        /// <param name="data">Массив байт, содержащих исходные данные, полученные из ККМ</param>
        public void ProcessData(byte[] data, PluginAdditionalInfo info)
        {
            int position = 0;
            if(data!=null)
            {
                int start;
                string text = Encoding.UTF8.GetString(data);
                if(append)
                {
                    text = main_text + text;
                    append = false;
                }
                // With no marker at all, the whole text is held back. Otherwise any text before
                // the first marker is dropped when the tail is cut below.
                start = text.IndexOf(TABLE,0);
                if(start == -1)
                {
                    main_text = text;
                    append = true;
                    return;
                }
                try
                {
                    while(position!=-1)
                    {
                        string line = string.Empty;
                        // Searching from start + 5, the length of "Table", skips the marker the
                        // current receipt begins with. Example: "Table1 aaaTable2 bb" yields the
                        // receipt "Table1 aaa" and keeps "Table2 bb" as the tail, since no later
                        // marker closes it yet.
                        position = text.IndexOf(TABLE,start + 5);
                        if(position == -1)
                        {
                            main_text = text.Substring(start, text.Length - start);
                            append = true;
                            break;
                        }
                        line = text.Substring(start, position - start);
                        append = false;
                        main_text = string.Empty;
                        start = position;
                        // Segments of 15 characters or fewer raise no event.
                        if(line.Length>15)
                        {
                            // A malformed receipt is reported and skipped; the receipts after it
                            // and the carried-over tail are still handled.
                            try
                            {
                                block = new TransactionBlock(FUNCTION_NUMBER,FUNCTION_NAME);
                                GetInfoFromLine(ref line);
                                OnDataReady(this, new DataReadyEventArgs("*", block.Xml, null));
                            }
                            catch(Exception ex)
                            {
                                onError(new Exception("Incorrect data. Not GAAP format data " + ex.Message));
                            }
                        }

                    }
                }
                catch(Exception ex)
                {
                    // Failures outside a single receipt end parsing of the rest of this chunk and
                    // are reported through OnPosError.
                    onError(new Exception("Incorrect data. Not GAAP format data " + ex.Message));
                }
            }
        }
        /// <summary>
        /// Получает информацию из GAAP строки и добавляет ее в блок транзакции
        /// </summary>
        /// <param name="text">Текст GAAP строки</param>
        public void GetInfoFromLine(ref string text)
        {
            text.Trim();
            // The first 10 characters, the 5 of "Table" plus 5 more, form the table header.
            string table = text.Substring(0, TABLE.Length + 5);

            block.AddValue(TABLE, table);
            int pos_sub = text.IndexOf(SUBTOTAL);
            string sub = string.Empty;
            string title_bar = string.Empty;
            //items line
            if(pos_sub != -1)//SubTotal at line
            {
                // The subtotal is the fixed 10 characters after "SubTotal", and the text between
                // the header and "SubTotal" is the title bar. If fewer characters follow the
                // label, Substring throws, and ProcessData reports the receipt as malformed.
                sub = text.Substring(pos_sub + SUBTOTAL.Length, SUBTOTAL_COUNT);
                title_bar = text.Substring(TABLE.Length + 5, pos_sub - (TABLE.Length + 5));

            }
            else
            {
                title_bar = text.Substring(TABLE.Length + 5, text.Length - (TABLE.Length + 5));
            }

            SetItems(ref title_bar);

            // Tender, change and card are searched for only when a subtotal exists, and only from
            // its position on. Each is a fixed-width field of 12, 12 or 19 characters after its
            // label.
            if(!string.IsNullOrEmpty(sub))
            {
                block.AddValue(SUBTOTAL, sub.Trim());
                int pos_tender = text.IndexOf(TENDER,pos_sub);
                string tender = string.Empty;
                if(pos_tender != -1)
                {
                    tender = text.Substring(pos_tender + TENDER.Length, TENDER_COUNT) + "\n";
                    block.AddValue(TENDER, tender.Trim());
                }
                int pos_change = text.IndexOf(CHANGE,pos_sub);
                string change = string.Empty;
                if(pos_change != -1)
                {
                    change = text.Substring(pos_change + CHANGE.Length, CHANGE_COUNT) + "\n";
                    block.AddValue(CHANGE, change.Trim());
                }
                int pos_credit = text.IndexOf("CREDIT CARD",pos_sub);
                string credit_card = string.Empty;
                if(pos_credit != -1)
                {
                    credit_card = text.Substring(pos_credit + CREDIT_CARD.Length, CREDIT_CARD_COUNT) + "\n";
                    block.AddValue(CREDIT_CARD, credit_card.Trim());
                }
            }
        }

        /// <summary>
        /// Записывает в XML-блок информацию о товаре
        /// </summary>
        /// <param name="items_text">Ссылка на строку, содержащую информацию о товаре</param>
        public void SetItems(ref string items_text)
        {
            // Staff is the text from index 2 up to the first capital letter at index 9 or later,
            // and the items follow. If there is no such capital, neither Staff nor Value is
            // written.
            int pos_items = GetPositionItems(ref items_text);
            if(pos_items != -1)
            {
                string staff = items_text.Substring(2, pos_items - 2);
                block.AddValue(STAFF, staff.Trim());
                string str = items_text.Substring(pos_items, items_text.Length - pos_items);
               
                StringBuilder items = new StringBuilder();
                str = str.TrimEnd();
                // Splitting on '.' leaves every piece after the first starting with the previous
                // price's two cent digits.
                var items_list = str.Split('.').ToList();
                for(int i = 0; i < items_list.Count - 1; i++)
                {
                    // A last piece longer than 3 characters is treated as trailing text, not
                    // cents, and the final pair is not emitted.
                    if(i == items_list.Count - 2 && items_list[i + 1].Length > 3 && items_list.Count > 2)//last
                    {
                        continue;
                    }
                    // Joins a piece with the first two characters of the next one, then strips
                    // them from it. Example: "Milk 1.50 Bread 2.30" splits into "Milk 1", "50
                    // Bread 2" and "30", and gives the lines "Milk 1.50" and "Bread 2.30".
                    string item = items_list[i] + "."+items_list[i+1].Substring(0,2);
                    items.AppendLine(DeleteSpace(ref item));
                    items_list[i + 1] = items_list[i + 1].Remove(0, 2);
                }
                block.AddValue(VALUE_PARAM, items.ToString());
            }
        }

        /// <summary>
        /// Получает позицию первой заглавной буквы строки после девятого символа
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public int GetPositionItems(ref string str)
        {
            // The i > 8 check ignores the first 9 characters, so the first capital must sit at
            // index 9 or later.
            for(int i = 0; i < str.Length; i++)
            {
                if(char.IsUpper(str[i]) && i > 8)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Удаляет пробелы из строки
        /// </summary>
        /// <param name="item">Строка с описанием товара</param>
        /// <returns>Строка описания товара с удаленными, избыточными пробелами</returns>
        public string DeleteSpace(ref string item)
        {
            // Counts consecutive double-space pairs. At the fifth pair, everything from the next
            // index up to the last space is removed. Example: "Milk", ten spaces, then "1.50"
            // becomes "Milk", six spaces, then "1.50".
            item = item.Trim();
            int point = item.LastIndexOf(' ');
            int count = 0;
            for(int i = 0; i < point; i++)
            {
                if(count == 5)
                {
                    return item.Remove(i, point - i);
                }
                if(item[i] == ' ' && item[i + 1] == ' ')
                {
                    count++;
                }
                else
                {
                    count = 0;
                }
            }
            return item;
        }
        public string GetPluginType()
        {
            return "GAAPPlugin";
        }
        public string GetFullDescription()
        {
            return "GAAP";
        }
        /// <summary>
        /// Raises the error through CSU.Call, so the error is dropped when nothing is attached to
        /// OnPosError.
        /// </summary>
        private void onError(Exception ex)
        {
            CSU.Call(this, OnPosError, new PosErrorEventArgs(ex));
        }
    }
}
