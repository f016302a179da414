// Plays the COM client's part: logs in through KNmPbeic, then writes and reads back a table.
namespace Cliente
{
    using System;
    using KNmPbeicBD;

    public static class Cliente
    {
        public static int Main(string[] args)
        {
            // Set_Appserver comes first, then ProgramLogin, and only then the data calls. args[0]
            // and args[1] have the same shape the tests pass: host:port and a service path.
            KNmPbeic bridge = new KNmPbeic();
            bridge.Set_Appserver(args[0], args[1]);
            object dataOut;
            string error;
            // Any result other than 1 counts as a failed login. The error text is printed and the
            // bridge is released before the program exits with 1.
            if (bridge.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error) != 1)
            {
                Console.WriteLine(error);
                bridge.Dispose();
                return 1;
            }
            // Neither the result nor the error of this CREATE is checked. IF NOT EXISTS lets the
            // example run again against a server that still has the table.
            bridge.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS CLIENTES (CODIGO TEXT PRIMARY KEY, NOMBRE TEXT)" }, out dataOut, out error);
            object ownerData = null;
            int errorCount;
            bridge.AS_ApplyUpdates("CLIENTES", new object[] { new object[] { "C1", "Ana" }, new object[] { "C2", "Luis" } }, -1, out errorCount, ref ownerData);
            object parameters = DBNull.Value;
            int recsOut;
            // A count of -1 and an empty CommandText ask for every row of the whole table. The
            // result is read below as an array of row arrays.
            object rows = bridge.AS_GetRecords("CLIENTES", -1, out recsOut, 0, "", ref parameters, ref ownerData);
            foreach (object[] row in (object[])rows)
            {
                Console.WriteLine(string.Join(" ", row));
            }
            Console.WriteLine(bridge.BuscarFechaServidor());
            bridge.Dispose();
            return 0;
        }
    }
}
