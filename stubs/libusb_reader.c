/* 替代品: USB 上的 RFID 读写器 (WCID 设备), 编译为 libusb-1.0.so, 只由 LD_LIBRARY_PATH 载入.
 * 只导出 Wcid_deivce 调用的五个 libusb 函数; 按 [命令 1 字节][长度 UInt32 小端][数据] 应答.
 * 环境变量 READER_UNPLUGGED 存在时读写器视为未插入. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define READER_VID              0x0483
#define READER_PID              0x5750
#define LIBUSB_ERROR_NO_DEVICE  (-4)
#define LIBUSB_ERROR_NOT_FOUND  (-5)
#define LIBUSB_ERROR_TIMEOUT    (-7)
#define ANSWER_SIZE             64
#define ANSWER_NUMB             8

#pragma pack(push, 1)
struct device_ver_info {
    uint32_t device_id;
    uint16_t hardware_ver;
    uint16_t software_ver;
    char compile_date[12];
    char compile_time[9];
};

struct device_param {
    uint32_t device_param_en;
    uint16_t modbus_addr;
    uint32_t device_baud;
    uint16_t device_parity_check;
    uint16_t rfid_power_control;
    uint16_t rfid_ant_id_en;
    uint32_t rfid_label_password;
};
#pragma pack(pop)

static struct device_param param = { 0, 1, 9600, 0, 20, 0x000F, 0 };
static struct { uint8_t data[ANSWER_SIZE]; int len; } answer_queue[ANSWER_NUMB];
static int answer_head, answer_count;
static pthread_mutex_t answer_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t answer_ready = PTHREAD_COND_INITIALIZER;

static int reader_unplugged(void)
{
    return getenv("READER_UNPLUGGED") != NULL;
}

/* 调用时已持有 answer_lock */
static void answer_add(uint8_t cmd, const void *data, uint32_t len)
{
    if (answer_count == ANSWER_NUMB)
        return;
    int index = (answer_head + answer_count) % ANSWER_NUMB;
    answer_queue[index].data[0] = cmd;
    memcpy(answer_queue[index].data + 1, &len, 4);
    memcpy(answer_queue[index].data + 5, data, len);
    answer_queue[index].len = 5 + len;
    answer_count++;
    pthread_cond_signal(&answer_ready);
}

static void cmd_handle(const uint8_t *frame, int len)
{
    uint32_t data_len;
    if (len < 5)
        return;
    memcpy(&data_len, frame + 1, 4);
    if (data_len > (uint32_t)len - 5)
        return;
    const uint8_t *data = frame + 5;

    switch (frame[0]) {
    case 0x10: {    /* 版本信息 */
        struct device_ver_info info = { 0x12345678, 0x0102, 0x0103 };
        strncpy(info.compile_date, __DATE__, sizeof info.compile_date);
        strncpy(info.compile_time, __TIME__, sizeof info.compile_time);
        answer_add(0x10, &info, sizeof info);
        break;
    }
    case 0x11:      /* 设备参数 */
        answer_add(0x11, &param, sizeof param);
        break;
    case 0x12: {    /* 设置参数: 只改 device_param_en 选中的字段 */
        struct device_param set;
        if (data_len < sizeof set)
            return;
        memcpy(&set, data, sizeof set);
        if (set.device_param_en & 0x01) {
            param.modbus_addr = set.modbus_addr;
            param.device_baud = set.device_baud;
            param.device_parity_check = set.device_parity_check;
        }
        if (set.device_param_en & 0x02)
            param.rfid_ant_id_en = set.rfid_ant_id_en;
        if (set.device_param_en & 0x04)
            param.rfid_power_control = set.rfid_power_control;
        if (set.device_param_en & 0x08)
            param.rfid_label_password = set.rfid_label_password;
        break;
    }
    case 0x13: {    /* 固件: [名称长度][名称][文件], 文件为空时失败 */
        uint8_t status = ((data_len > 0) && (data_len > 1u + data[0])) ? 0 : 1;
        answer_add(0x13, &status, 1);
        break;
    }
    }
}

int libusb_init(void **ctx)
{
    (void)ctx;
    return 0;
}

void *libusb_open_device_with_vid_pid(void *ctx, uint16_t vendor_id, uint16_t product_id)
{
    (void)ctx;
    if ((vendor_id != READER_VID) || (product_id != READER_PID) || reader_unplugged())
        return NULL;
    return &param;
}

int libusb_claim_interface(void *handle, int interface_number)
{
    (void)handle;
    return (interface_number == 0) ? 0 : LIBUSB_ERROR_NOT_FOUND;
}

void libusb_close(void *handle)
{
    (void)handle;
}

int libusb_bulk_transfer(void *handle, unsigned char endpoint, unsigned char *data, int length, int *transferred, unsigned int timeout)
{
    int result = 0;
    (void)handle;
    *transferred = 0;
    if (reader_unplugged())
        return LIBUSB_ERROR_NO_DEVICE;

    pthread_mutex_lock(&answer_lock);
    if (endpoint == 0x01) {
        cmd_handle(data, length);
        *transferred = length;
    } else {
        struct timespec deadline;
        clock_gettime(CLOCK_REALTIME, &deadline);
        deadline.tv_sec += timeout / 1000;
        deadline.tv_nsec += (long)(timeout % 1000) * 1000000;
        if (deadline.tv_nsec >= 1000000000) {
            deadline.tv_sec++;
            deadline.tv_nsec -= 1000000000;
        }
        while ((answer_count == 0) && (pthread_cond_timedwait(&answer_ready, &answer_lock, &deadline) == 0))
            ;
        if (answer_count == 0) {
            result = LIBUSB_ERROR_TIMEOUT;
        } else {
            int len = (answer_queue[answer_head].len < length) ? answer_queue[answer_head].len : length;
            memcpy(data, answer_queue[answer_head].data, len);
            *transferred = len;
            answer_head = (answer_head + 1) % ANSWER_NUMB;
            answer_count--;
        }
    }
    pthread_mutex_unlock(&answer_lock);
    return result;
}
