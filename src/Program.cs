/*
 * Command-line tool that pings an SNMP agent and, if it answers, prints the highest CPU load it
 * reports. Arguments give address, OS and community; with none, it prints a prompt and exits. For
 * windows, linux or unix it sends an SNMPv2 GetBulk for per-processor hrProcessorLoad and keeps
 * the largest row. Any other OS gets an SNMPv1 Get of the three UCD laLoadInt values and keeps the
 * largest. A successful reply prints two lines: the load, then the fixed "100".
 */
using System;
using SnmpSharpNet;

namespace snmpcpuget
{
    class Program
    {
        static void Main(string[] args)
        {
            string address = "192.168.1.139"; // SNMPエージェントのIPアドレス
            string os = "linux"; //OSはlinux、windows、その他
            string community = "public"; // SNMPコミュニティ文字列

            // Any arguments are read as address, os and community, in that order; missing ones keep
            // the defaults above.
            if (args.Length != 0)
            {
                address = args[0]; // SNMPエージェントのIPアドレス
                os = args.Length > 1 ? args[1] : os; //OSはlinux、windows、その他
                community = args.Length > 2 ? args[2] : community; // SNMPコミュニティ文字列
            }
            else
            {
                Console.WriteLine("引数を入力してください");
                // The process exits with code 0 even when the arguments are missing.
                System.Environment.Exit(0);  //終了
            }

            //pingチェック

            if (pingcheck(address) != "0")
            {
                // An unreachable host still gets two lines, "0" and "0", the same shape as a
                // successful result.
                Console.WriteLine("0");
                Console.WriteLine("0");

                return;
            }

            // SNMPエージェントのエンドポイントを作成
            AgentParameters param = new AgentParameters(new OctetString(community));
            // Queries go to UDP port 161 with a 2000 ms timeout and one retry.
            UdpTarget target = new UdpTarget(new IpAddress(address), 161, 2000, 1);

            if (os == "windows" || os == "linux" || os == "unix")
            {
                // GetBulk does not exist in SNMPv1, so this branch has to use version 2.
                param.Version = SnmpSharpNet.SnmpVersion.Ver2;

                // SNMP GetBulkリクエストを作成
                Pdu pdu = new Pdu(PduType.GetBulk);            
                
                pdu.VbList.Add("1.3.6.1.2.1.25.3.3.1.2"); // HOST-RESOURCES-MIB::hrProcessorLoad (各コアのLoad)                        


                // SNMPエージェントにGetBulkリクエストを送信し、応答を取得
                SnmpV2Packet response = (SnmpV2Packet)target.Request(pdu, param);

                if (response != null)
                {
                    // 応答をチェックし、CPU使用率を取得
                    if (response.Pdu.ErrorStatus != 0)
                    {
                        Console.WriteLine("Error in SNMP reply. Error {0} index {1}", response.Pdu.ErrorStatus, response.Pdu.ErrorIndex);
                    }
                    else
                    {

                        // cpu_num never changes, so the second output line is always "100".
                        string cpu_num = "100"; //次に確定するCPU使用率

                        // The prefix test below keeps only hrProcessorLoad rows and drops any later
                        // OIDs that GetBulk returns past the end of the column.
                        string oidcpu = "1.3.6.1.2.1.25.3.3.1.2";

                        // cpu_cnt marks whether the first matching row has been seen. cpu_tmp
                        // holds the running maximum and cpu_tmp2 holds the current row. If no row
                        // matches, cpu_tmp stays 0 and 0 is printed.
                        int cpu_cnt = 0;
                        int cpu_tmp = 0;
                        int cpu_tmp2 = 0;

                        //ダンプしたSNMPの中の1.3.6.1.2.1.25.3.3.1.2を探す
                        foreach (Vb vb in response.Pdu.VbList)
                        {
                           
                            //Oidの比較
                            if (vb.Oid.ToString().StartsWith(oidcpu, StringComparison.Ordinal))
                            {                            
                                //各CPUで高い使用率を探索
                                if (cpu_cnt == 0)
                                {
                                    //初回分
                                    cpu_tmp = int.Parse(vb.Value.ToString());
                                    // The first matching row seeds the maximum directly, so a
                                    // first load of 0 is still handled correctly.
                                    cpu_cnt = 1;
                                }
                                else
                                {
                                    //２回目以降は高いCPU使用率をtmpに格納
                                    cpu_tmp2 = int.Parse(vb.Value.ToString());
                                    // With core loads 12, 47 and 30, cpu_tmp goes 12, then 47,
                                    // then stays 47, and 47 is printed.
                                    if (cpu_tmp2 > cpu_tmp)
                                    {
                                        //高い値があればそっちに変更
                                        cpu_tmp = cpu_tmp2;
                                    }
                                }
                            }
                            
                        }
                        
                        //CPU使用率を表示
                        Console.WriteLine(cpu_tmp);


                        Console.WriteLine(cpu_num);
                       

                    }
                }
                else
                {
                    Console.WriteLine("No response received from SNMP agent.");
                }
            }
            else
            {
                // Hosts with any other os string are queried with SNMPv1 and a plain Get.
                param.Version = SnmpSharpNet.SnmpVersion.Ver1;
                // SNMP Getリクエストを作成
                Pdu pdu = new Pdu(PduType.Get);

                // CPU使用率を取得するOIDを指定
                pdu.VbList.Add("1.3.6.1.4.1.2021.10.1.5.1"); // UCD-SNMP-MIB::laLoadInt.1 : 1分間の負荷
                pdu.VbList.Add("1.3.6.1.4.1.2021.10.1.5.2"); // UCD-SNMP-MIB::laLoadInt.2 : 5分間の負荷
                pdu.VbList.Add("1.3.6.1.4.1.2021.10.1.5.3"); // UCD-SNMP-MIB::laLoadInt.3 : 15分間の負荷

                // SNMPエージェントにGetリクエストを送信し、応答を取得
                SnmpV1Packet response = (SnmpV1Packet)target.Request(pdu, param);

                if (response != null)
                {
                    // 応答をチェックし、CPU使用率を取得
                    if (response.Pdu.ErrorStatus != 0)
                    {
                        Console.WriteLine("Error in SNMP reply. Error {0} index {1}", response.Pdu.ErrorStatus, response.Pdu.ErrorIndex);
                    }
                    else
                    {
                        // The 1-minute value at index 0 seeds the maximum. The loop then compares
                        // it against indices 1 and 2, which are the 5- and 15-minute values, in
                        // the order they were added.
                        int cpu_get = int.Parse(response.Pdu.VbList[0].Value.ToString());
                        int cpu_cmp = 0;
                        string cpu_num = "100"; //次に確定するCPU使用率

                        //3個の値から高いCPU使用率を求める
                        for (int i = 1; i < 3; i=i+1)
                        {
                            cpu_cmp = int.Parse(response.Pdu.VbList[i].Value.ToString());
                            if (cpu_cmp > cpu_get)
                            {
                                // With loads 3, 7 and 5, cpu_get becomes 7 at i=1 and stays 7 at
                                // i=2.
                                cpu_get = cpu_cmp;
                            }
                        }

                        //CPU使用率を表示
                        Console.WriteLine(cpu_get);


                        // Both branches print the same fixed "100" second line after the load.
                        Console.WriteLine(cpu_num);

                    }
                }
                else
                {
                    Console.WriteLine("No response received from SNMP agent.");
                }

            }


            // エンドポイントをクローズ
            target.Close();

            return;
        }

        /// <summary>
        /// Pings ip with a 1000 ms timeout. It returns the string "0" for IPStatus.Success and "1"
        /// for any other status. The caller compares against "0", so every non-success status
        /// counts as unreachable.
        /// </summary>
        private static string pingcheck(string ip)
        {
            System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
            System.Net.NetworkInformation.PingReply pingReply = ping.Send(ip, 1000);

            string pingchk = "";

            if (pingReply.Status == System.Net.NetworkInformation.IPStatus.Success)
            {
                pingchk = "0";
            }
            else
            {
                pingchk = "1";
            }
            // The Ping instance is disposed once the status has been read. The string is returned
            // after that.
            ping.Dispose();

            return pingchk;
        }

    }
}
