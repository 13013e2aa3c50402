/*
 * Static helpers that shrink base64 images with SkiaSharp, serialize objects with Json.NET,
 * hand-build JSON from DataTables and flatten .xlsx workbooks into marked-up text with NPOI. The
 * methods share no state. The object overload of ObjToJson and JsonToObj use the same
 * first-letter-lowercase naming, so names written by one match what the other reads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SkiaSharp;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ZALRIRO.System.Hostd.Util
{
    public class StreamUtil
    {
        /// <summary>
        /// 生成缩略图
        /// </summary>
        /// <param name="originalBase64"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static string GenerateThumbnail(string originalBase64, int width, int height)
        {
            string base64Text = string.Empty;
            try
            {
                // A data-URI input such as "data:image/png;base64,<payload>" is split at the
                // comma. The prefix "data:image/png;base64," is kept for the result and only the
                // payload is decoded; with more than one comma, only the second part is kept as
                // payload.
                if (originalBase64.Contains(","))
                {
                    string[] strs = originalBase64.Split(",");
                    originalBase64 = strs[1];
                    //前缀
                    base64Text = strs[0] + ",";
                }
                // Any failure while decoding, including payload bytes that are not valid base64,
                // ends in the catch below, which returns the input unchanged.
                using (SKBitmap bitmap = LoadBitmapFromBase64(originalBase64))
                {
                    // An image that already fits both limits is returned as given, not re-encoded;
                    // for example 100x80 with limits 200x200.
                    if (bitmap.Width <= width && bitmap.Height <= height)
                    {
                        return base64Text + originalBase64;
                    }

                    // The resize targets exactly width by height without keeping the aspect ratio,
                    // so 400x200 with limits 100x100 becomes a stretched 100x100 square.
                    using (SKBitmap resizedBitmap = bitmap.Resize(new SKImageInfo(width, height), SKSamplingOptions.Default))
                    {
                        // If Resize returns null, control falls through to the final return, which
                        // gives back the original image.
                        if (resizedBitmap != null)
                        {
                            // The thumbnail is always encoded as PNG and paired with the prefix
                            // split off from the input.
                            return base64Text + ConvertBitmapToBase64(resizedBitmap);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message goes to the console; the caller still receives the original
                // string and cannot tell that resizing failed.
                Console.WriteLine("生成缩略图失败:" + ex.Message);
            }
            // A prefix that was split off is put back, as on success.
            return base64Text + originalBase64;
        }

        //加载Base64的文件
        private static SKBitmap LoadBitmapFromBase64(string base64String)
        {
            // Invalid base64 throws a FormatException here, which GenerateThumbnail catches.
            byte[] imageBytes = Convert.FromBase64String(base64String);
            using (var stream = new SKMemoryStream(imageBytes))
            {
                return SKBitmap.Decode(stream);
            }
        }

        //转成Base64
        private static string ConvertBitmapToBase64(SKBitmap bitmap)
        {
            //100原图
            using (var image = SKImage.FromBitmap(bitmap))
            using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
            {
                // ToArray copies the encoded bytes out before the data object is disposed.
                return Convert.ToBase64String(data.ToArray());
            }
        }

        /// <summary>
        /// 转JSON
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public static string ObjToJson(Object target)
        {
            // Settings are built on every call; the naming strategy lowers only the first letter
            // of each property, so "OrderNo" is written as "orderNo".
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new LowercaseNamingStrategy()
                }
            };

            string json = JsonConvert.SerializeObject(target, settings);
            return json;
        }
        /// <summary>
        /// 转JSON
        /// </summary>
        /// <param name="total"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        public static string ObjToJson<T>(int total, T[] t)
        {
            // Default settings are used here, so the element properties in rows keep their C#
            // casing, unlike the overload above; the output looks like {"total":2,"rows":[...]}.
            string json = JsonConvert.SerializeObject(new { total, rows = t });
            return json;

        }


        /// <summary>
        /// Datatable转json
        /// </summary>
        /// <param name="JsonName"></param>
        /// <param name="target"></param>
        /// <returns></returns> 
        public static string ObjToJson(string JsonName, DataTable target)//Datatable转换为Json，Json格式：{"tablename0":[{"column0":"value0","column1":"value1"...}，{"column0":"value0","column1":"value1"...}...]}
        {
            // Every cell is written as a JSON string through JsonConvert.ToString, which adds
            // quotes and escapes, and DBNull becomes "". A row with Id 5 and a null Name gives
            // {"Id":"5","Name":""}. JsonName and the column names are inserted between quotes as
            // they are.
            StringBuilder Json = new StringBuilder();
            Json.Append("{\"" + JsonName + "\":[");
            // An empty table still yields a valid object with an empty array, for example
            // {"name":[]}.
            if (target.Rows.Count > 0)
            {
                for (int i = 0; i < target.Rows.Count; i++)
                {
                    Json.Append("{");
                    for (int j = 0; j < target.Columns.Count; j++)
                    {
                        Json.Append("\"" + target.Columns[j].ColumnName.ToString() + "\":" + JsonConvert.ToString(Convert.IsDBNull(target.Rows[i][j]) ? "" : Convert.ToString(target.Rows[i][j])));
                        // Commas go only between items, so neither objects nor arrays get a
                        // trailing comma.
                        if (j < target.Columns.Count - 1)
                        {
                            Json.Append(",");
                        }
                    }
                    Json.Append("}");
                    if (i < target.Rows.Count - 1)
                    {
                        Json.Append(",");
                    }
                }
            }
            Json.Append("]}");
            return Json.ToString();
        }

        /// <summary>
        /// Datatable转json
        /// </summary>
        /// <param name="JsonName"></param>
        /// <param name="target"></param>
        /// <returns></returns> 
        public static string ObjToJson(string JsonName, int count, DataTable target)//Datatable转换为Json，Json格式：{"tablename0":[{"column0":"value0","column1":"value1"...}，{"column0":"value0","column1":"value1"...}...]}
        {
            StringBuilder Json = new StringBuilder();
            // Count is written as an unquoted number taken from the argument, not from Rows.Count.
            // With count 120 and 10 rows the result is {"Count":120,"name":[...10 objects]}, which
            // suits a page of a larger result.
            Json.Append("{\"Count\":" + count.ToString() + ",\"" + JsonName + "\":[");
            if (target.Rows.Count > 0)
            {
                for (int i = 0; i < target.Rows.Count; i++)
                {
                    Json.Append("{");
                    for (int j = 0; j < target.Columns.Count; j++)
                    {
                        Json.Append("\"" + target.Columns[j].ColumnName.ToString() + "\":" + JsonConvert.ToString(Convert.IsDBNull(target.Rows[i][j]) ? "" : Convert.ToString(target.Rows[i][j])));
                        if (j < target.Columns.Count - 1)
                        {
                            Json.Append(",");
                        }
                    }
                    Json.Append("}");
                    if (i < target.Rows.Count - 1)
                    {
                        Json.Append(",");
                    }
                }
            }
            Json.Append("]}");
            return Json.ToString();
        }

        /// <summary>
        /// Datatable转json
        /// </summary>
        /// <param name="JsonName"></param>
        /// <param name="target"></param>
        /// <returns></returns> 
        public static string ObjToJson(string JsonName, Dictionary<string, string> lstother, DataTable target)//Datatable转换为Json，Json格式：{"tablename0":[{"column0":"value0","column1":"value1"...}，{"column0":"value0","column1":"value1"...}...]}
        {
            // Each dictionary entry comes first as a string property and is always followed by a
            // comma, so the table array is the last property; an empty dictionary gives the same
            // shape as the first overload.
            StringBuilder Json = new StringBuilder();
            Json.Append("{");
            foreach (var o in lstother)
            {
                // A null value is written as an empty string; keys are inserted as they are.
                Json.Append("\"" + o.Key + "\"" + ":" + JsonConvert.ToString(o.Value ?? ""));
                Json.Append(",");
            }
            Json.Append("\"" + JsonName + "\":[");
            if (target.Rows.Count > 0)
            {
                for (int i = 0; i < target.Rows.Count; i++)
                {
                    Json.Append("{");
                    for (int j = 0; j < target.Columns.Count; j++)
                    {
                        // Here values are escaped by hand instead: backslashes and quotes are
                        // escaped, but carriage returns and line feeds are removed, so "a\r\nb" is
                        // written as "ab", whereas the other overloads keep them as escapes.
                        Json.Append("\"" + target.Columns[j].ColumnName.ToString() + "\":\"" + (Convert.IsDBNull(target.Rows[i][j]) ? "" : Convert.ToString(target.Rows[i][j])).Replace("\\", @"\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "") + "\"");
                        if (j < target.Columns.Count - 1)
                        {
                            Json.Append(",");
                        }
                    }
                    Json.Append("}");
                    if (i < target.Rows.Count - 1)
                    {
                        Json.Append(",");
                    }
                }
            }
            Json.Append("]}");
            return Json.ToString();
        }
        /// <summary>
        /// JOSN转实体
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static T JsonToObj<T>(string json)
        {
            // Any exception, such as malformed JSON or a value that does not fit T, returns
            // default(T): null for reference types and zero-like values for value types, so a
            // caller cannot tell a failure from JSON that holds null.
            try
            {
                var settings = new JsonSerializerSettings
                {
                    ContractResolver = new DefaultContractResolver
                    {
                        NamingStrategy = new LowercaseNamingStrategy()
                    }
                };

                var converted = JsonConvert.DeserializeObject<T>(json, settings);
                return converted;
            }
            catch (Exception)
            {
                return default(T);
            }
        }


        /// <summary>
        /// Excel转Text
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string ConvertExcelToTxt(string filePath)
        {
            StringBuilder sb = new StringBuilder();
            // The file is opened read-only, and NPOI's XSSFWorkbook reads only the .xlsx format.
            using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                XSSFWorkbook workbook = new XSSFWorkbook(file, false);
                // Sheets are walked in order with no marker between them, so the rows of
                // consecutive sheets run together in the output.
                for (int sheetNum = 0; sheetNum < workbook.NumberOfSheets; sheetNum++)
                {
                    ISheet sheet = workbook.GetSheetAt(sheetNum);

                    // LastRowNum is the zero-based index of the last row, hence <=; rows that were
                    // never created come back null and are skipped without a ***line*** marker.
                    for (int rowNum = 0; rowNum <= sheet.LastRowNum; rowNum++)
                    {
                        IRow rowTemp = sheet.GetRow(rowNum);
                        if (rowTemp != null)
                        {
                            // LastCellNum is one past the last cell index, hence <. Missing cells
                            // add no marker, so later values shift left: A1="x" and C1="y" with B1
                            // absent give "x***section***y***section***".
                            for (int col = 0; col < rowTemp.LastCellNum; col++)
                            {
                                ICell cell = rowTemp.GetCell(col);
                                if (cell != null)
                                {
                                    sb.Append(cell.ToString() + "***section***");
                                }
                            }
                            // Each existing row ends with ***line***, so a row with two cells
                            // reads "x***section***y***section******line***".
                            sb.Append("***line***");
                        }
                    }
                }
            }
            return sb.ToString();
        }
    }
}
