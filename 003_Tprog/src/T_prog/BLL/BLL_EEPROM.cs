using T_prog.DAL;
using T_prog.USL;
using prog.DLL;
using static T_prog.BLL.BLL_EEPROM;
using static T_prog.BLL.BLL_MCU;

namespace T_prog.BLL
{
    #region EEPROM 模型对象操作
    public class BLL_EEPROM
    {
        byte m_proType = 0;      //芯片属性
        /*
         * 是否受OBD开关控制，bit0值为1表示受OBD开关控制，为0表示不受开关。at24c系列值为1，8099-8119类芯片值为0（跟据报文ob开关和odo决定）
         * Bit1值为1的为76040T
         * Bit2值为1的为76040T0X
         * 
         * bit5为1的芯片，V2优先，V2失败后走V1
         * */

        byte m_property = 0;      //芯片属性
         /*
          * 0：表示bin文件为整片镜像（字节全部拿到后不需要处理）
          * 1：表示bin文件只为数据部分，需要根据位置进行校验 
          * 2：首次根据序列号计算特征值 
          * 0x10：读取0x00座位特征值
          * 0x20：随机号计算fity算法校验
          * 0x30：读取mcu序列号
          * 
         * 
         * */

        byte m_type = 0;            //芯片类型
        byte m_area = 0;          //芯片区域

        int m_size = 0;       //总容量大小
        byte m_vcc = 0;    //芯片电压

        //0x 00 2d 69 43 00 20 00 05 23 00 00 
        //0x 00 24 69 43 00 20 00 05 fa 00 00 00
        //0x 00 2b 69 43 00 00 00 00 4e 00 00 00 
        public enum SUB_CMD_EEPROM : int
        {
            init = 1,             //初始化设备
            isConn = 2,          //设备是否存在
            read = 3,           //读数据
            write = 4,         //写数据
            close = 5,           //关闭设备
            erase = 6,       //擦除是 -- 置为 0xFF
            status = 7,         //获取状态
            isLock = 8,       //是否锁定
            crack = 9,       //解锁
            size = 10,        //读取大小
            setPsw = 11,     //设置密码
            get_other_fun = 12,   //读取其他功能列表
            exe_other_fun = 13,   //执行其他功能

        }

    }
    #endregion
}
